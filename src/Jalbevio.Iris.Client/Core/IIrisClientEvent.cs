using System;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Extends IIrisClient to add .Net event support.
	/// </summary>
	public interface IIrisClientEvent : IIrisClient
	{
		/// <summary>
		/// Fires when an Iris Client Responds to a Registration Request
		/// </summary>
		event EventHandler Registered;

		/// <summary>
		/// Fires when an Iris Client Deregisters
		/// </summary>
		event EventHandler Deregistered;

		/// <summary>
		/// Fires when the Server sends a message to this Iris Client
		/// </summary>
		event EventHandler<MessageEventArgs> Message;

		/// <summary>
		/// Fires when there is an error condition in this Iris Client
		/// </summary>
		event EventHandler<ErrorEventArgs> Error;

		/// <summary>
		/// Fires when a subscribed Iris Event Message is published
		/// </summary>
		event EventHandler<MessageEventArgs> Event;
	}
}
