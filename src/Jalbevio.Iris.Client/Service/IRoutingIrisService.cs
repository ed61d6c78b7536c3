using System;
using System.Collections.Generic;
using Jalbevio.Iris.Client.Wrapper;
using Jalbevio.Iris.Client.Core;


namespace Jalbevio.Iris.Client.Service
{
	/// <summary>
	/// Delegate for handling Iris Messages
	/// </summary>
	/// <param name="message"></param>
	public delegate void IrisMessageHandler(IrisMessage message);

	/// <summary>
	/// Delegate for handling Iris Response Messages
	/// </summary>
	/// <param name="response"></param>
	public delegate void IrisResponseMessageHandler(IrisResponseMessage response);

	/// <summary>
	/// Delegate for handling Iris Event Messages
	/// </summary>
	/// <param name="e"></param>
	public delegate void IrisEventHandler(IrisEvent e);

	/// <summary>
	/// Interface for a Routing Iris Service, who handles routing
	/// distributing messages based on MessageType 
	/// </summary>
	public interface IRoutingIrisService : IIrisService
	{
		/// <summary>
		/// Registers a delegate to be called when any message of given type is received
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="handler"></param>
		void SubscribeToMessage(String messageType, IrisMessageHandler handler);

		/// <summary>
		/// Unregors a delegate to be called when any message of given type is received
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="handler"></param>
		void UnsubscribeFromMessage(String messageType, IrisMessageHandler handler);

		/// <summary>
		/// Unregors a delegate to be called when any message is received
		/// </summary>
		/// <param name="handler"></param>
		void UnsubscribeFromMessages(IrisMessageHandler handler);

		/// <summary>
		/// Registers a delegate to be called when any response message of given type is received
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="handler"></param>
		void SubscribeToResponse(String messageType, IrisResponseMessageHandler handler);

		/// <summary>
		/// Unregisters a delegate to be called when any response message of given type is received
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="handler"></param>
		void UnsubscribeFromResponse(String messageType, IrisResponseMessageHandler handler);

		/// <summary>
		/// Unregisters a delegate to be called when any response message is received
		/// </summary>
		/// <param name="handler"></param>
		void UnsubscribeFromResponses(IrisResponseMessageHandler handler);

		/// <summary>
		/// Registers a delegate to be called when any event on a particular client type is received
		/// </summary>
		/// <param name="clientType"></param>
		/// <param name="handler"></param>
		void SubscribeToEvent(String clientType, IrisEventHandler handler);

		/// <summary>
		/// Unregisters a delegate to be called when any event on a particular client type is received
		/// </summary>
		/// <param name="clientType"></param>
		/// <param name="handler"></param>
		void UnsubscribeFromEvent(String clientType, IrisEventHandler handler);

		/// <summary>
		/// Unregisters a delegate to be called when any event is received
		/// </summary>
		/// <param name="handler"></param>
		void UnsubscribeFromEvents(IrisEventHandler handler);

		/// <summary>
		/// Helper method to quickly unregister a collection of delegates and clean up the syntax for this process.
		/// The same as calling UnsubscribeFromEvent 10 times, but a bit nicer on the eyes and more convenient for
		/// clean up.
		/// </summary>
		/// <param name="handlers"></param>
		void UnsubscribeAll(IEnumerable<Delegate> handlers);
	}
}
