using System;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Interface describing a standard Iris Client.
	/// </summary>
	public interface IIrisClient
	{
		/// <summary>
		/// This Iris Client's Runtime Id as assigned by the Iris server
		/// </summary>
		int Id
		{
			// Valid only after SetRegistrationData; the server assigns it.
			get;
		}

		/// <summary>
		/// The Name of the Iris Client being registered
		/// </summary>
		string Name
		{
			get;
		}

		/// <summary>
		/// The type of the Iris Client being registered
		/// </summary>
		string Type
		{
			get;
		}

		/// <summary>
		/// The Group Type of this Iris Client (Single, Balanced, or Broadcast)
		/// </summary>
		GroupType GroupType
		{
			get;
		}

		/// <summary>
		/// If this Iris Client has been registered
		/// </summary>
		bool IsRegistered
		{
			get;
		}

		/// <summary>
		/// Username (used for authentication when registering)
		/// </summary>
		string Username
		{
			get;
		}

		/// <summary>
		/// Password (used for authentication when registering)
		/// </summary>
		string Password
		{
			get;
		}

		/// <summary>
		/// Removes the registration record of the registration when it is deregistered.
		/// This has no effect if the registration is, and must remain, unregistered.
		/// 
		/// This will have no effect on anything else included in the registration process,
		/// it simply does not persistently retain registration keys for that registration if
		/// set to true.
		/// </summary>
		bool RemoveOnDeregister
		{
			// Affects only what the server retains after deregistering, not the deregistration.
			get;
		}

		#region Sending
		/// <summary>
		/// Send a message to a Iris Client by name
		/// </summary>
		/// <param name="name">destination Iris Client name</param>
		/// <param name="body">message body to send</param>
		void Send(String name, byte[] body);

		/// <summary>
		/// Send a message to an Iris Client by register
		/// </summary>
		/// <param name="id">destination Iris Client register Id</param>
		/// <param name="body">message body to send</param>
		void Send(int id, byte[] body);
		#endregion Sending

		#region Subscription Management
		void Subscribe(String clientType);
		void Unsubscribe(String clientType);
		#endregion Subscription Management

		void Publish(byte[] body);

		#region State Management
		void Deregister();
		void Deregister(bool remove);
		/// <summary>
		/// Called by the Iris instance once registration is confirmed; it is separate from
		/// SetRegistrationData.
		/// </summary>
		void OnRegistered();
		void OnDeregistered();
		#endregion State Management

		#region Event Generation
		void OnMessage(Message m);
		void OnEvent(Message m);
		void OnError(Error error);
		#endregion Event Generation

		/// <summary>
		/// Sets the Client's registration data after registration
		/// </summary>
		void SetRegistrationData(int id, IIris iris);

		/// <summary>
		/// Clears the Client's registration data due to deregistration
		/// </summary>
		void ClearRegistrationData();
	}
}
