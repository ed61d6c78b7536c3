using System;
using System.Linq;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Interface that defines the methods for sending IrisMessages
	/// </summary>
	public interface IIrisMessageSender
	{
		#region Basic Sending
		/// <summary>
		/// Sends an IrisMessage to its intended destination specified by the message.
		/// Message MUST have the DestinationName or DestinationId field specified.
		/// If both are specified, the DestinationId takes precendence.
		/// 
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// </summary>
		/// <param name="message">message to send</param>
		void SendMessage(IrisMessage message);

		/// <summary>
		/// Sends an IrisMesssage to its intented destination specified by the message using
		/// the given registration name.
		/// Message MUST have the DestinationName or DestinationId field specified
		/// If both are specified, the DestinationId takes precendence.
		/// 
		/// This method will work regardless of the number of creations possible.
		/// </summary>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for this message</param>
		void SendMessage(IrisMessage message, string registrationName);

		/// <summary>
		/// Sends an IrisMessage to the client with the specified destination id.
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// </summary>
		/// <param name="destinationId">destination id</param>
		/// <param name="message">message to send</param>
		void SendMessage(int destinationId, IrisMessage message);

		/// <summary>
		/// Sends an IrisMessage to the client with the specified destination name.
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// </summary>
		/// <param name="destinationName">destination name</param>
		/// <param name="message">message to send</param>
		void SendMessage(String destinationName, IrisMessage message);

		/// <summary>
		/// Sends an IrisMessage to the client with the specified destination id.
		/// This method will use the given registration name to send the message. 
		/// </summary>
		/// <param name="destinationId">destination id</param>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for sending this message</param>
		void SendMessage(int destinationId, IrisMessage message, string registrationName);

		/// <summary>
		/// Sends an IrisMessage to the client with the specified destination name.
		/// This method will use the given registration name to send the message.
		/// </summary>
		/// <param name="destinationName">destination name</param>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for sending this message</param>
		void SendMessage(String destinationName, IrisMessage message, string registrationName);
		#endregion Basic Sending

		#region Send and Block
		/// <summary>
		/// Sends an IrisMessage to its intended destination specified by the message, waiting for a response
		/// to the message to arrive.
		/// Message MUST have the DestinationName or DestinationId field specified.
		/// If both are specified, the DestinationId takes precendence.
		/// 
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="message">message to send</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(IrisMessage message, int timeout);

		/// <summary>
		/// Sends an IrisMesssage to its intented destination specified by the message using
		/// the given registration name, waiting for a response to arrive.
		/// Message MUST have the DestinationName or DestinationId field specified
		/// If both are specified, the DestinationId takes precendence.
		/// 
		/// This method will work regardless of the number of creations possible.
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for this message</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(IrisMessage message, string registrationName, int timeout);

		/// <summary>
		/// Sends an IrisMessage to the client registered to the specified destination id, waiting for a
		/// response to the message to arrive.
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="destinationId">destination id</param>
		/// <param name="message">message to send</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, int timeout);

		/// <summary>
		/// Sends an IrisMessage to the client registered to the specified name, waiting for the response to arrive.
		/// This method will use the default registration for the IrisMessenger.
		/// If this messenger only has one defined registration, then you do not need to specify the registrationName.
		/// 
		/// If this messenger has multiple possible registrations, then you will be required to specify that
		/// one of those registrations should be used for sending.
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="destinationName">destination name</param>
		/// <param name="message">message to send</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, int timeout);

		/// <summary>
		/// Sends an IrisMessage to the client registered to the specified destination id, waiting for the response to arrive.
		/// This method will use the given registration name to send the message. 
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="destinationId">destination id</param>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for sending this message</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, string registrationName, int timeout);

		/// <summary>
		/// Sends an IrisMessage to the client registered to the specified destination name, waiting for the response to arrive.
		/// This method will use the given registration name to send the message.
		/// 
		/// If this method blocks indefinitely, then please consider setting IsMultiThreaded to true
		/// </summary>
		/// <param name="destinationName">destination name</param>
		/// <param name="message">message to send</param>
		/// <param name="registrationName">registration name to use for sending this message</param>
		/// <param name="timeout">time (ms) to wait for a response</param>
		/// <returns>IrisResponse message from the remote client</returns>
		IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, string registrationName, int timeout);
		#endregion Send and Block
	}
}
