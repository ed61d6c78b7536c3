using System;
using System.Collections.Generic;
using System.Linq;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Interface which defines the Iris Messenger.
	/// 
	/// An Iris Messenger is a communication entity which is shared or owned by another system.
	/// An Iris Messenger can send and receive Iris Messages, but only those Iris Messages of the type
	/// it has been configured to support.  This allows multiple systems to share a single iris messenger
	/// without needing to be aware of each other's communications.
	/// </summary>
	public interface IIrisMessenger : IIrisMessageSender
	{
		#region Public Fields
		/// <summary>
		/// The current connection status of this IrisMessenger
		/// </summary>
		IrisConnectionStatus ConnectionStatus { get; }

		/// <summary>
		/// The reconnect behavior of this messenger.
		/// </summary>
		ReconnectBehaviorDelegate ReconnectBehavior { get; set; }

		/// <summary>
		/// The interval to wait before each attempt at connecting to the iris server
		/// </summary>
		int ReconnectInterval { get; set; }

		/// <summary>
		/// the server username for this messenger (if applicable)
		/// </summary>
		string Username { get; set; }

		/// <summary>
		/// The password for this messenger (if applicable). Connections and registrations will fail
		/// if username/password is required but set incorrectly.
		/// </summary>
		string Password { get; set; }

		/// <summary>
		/// List of one or more iris servers to try connecting to.
		/// </summary>
		ServerData[] Servers { set;  }

		/// <summary>
		/// The default registration name to use for the sendMessage family of methods.
		/// This can be overridden by supplying a registration name when sending the message.
		/// 
		/// If only one registration is defined, then this value will set to that value by default automatically.
		/// </summary>
		string DefaultRegistration { get; set; }
		#endregion Public Fields

		#region Connectivity
		/// <summary>
		/// Connects to the Iris server defined in the constructor and starts all configured registrations
		/// </summary>
		/// <returns></returns>
		bool Connect();

		/// <summary>
		/// Triggers a reconnection to make our connection live again after a disconnect
		/// </summary>
		/// <remarks>
		/// If you'd like an asynchronous reconnection attempt, but are not using Iris Service, then you can
		/// follow this pattern:
		/// 
		/// BackgroundWorker bw = new BackgroundWorker();
		/// bw.DoWork += (object sender, DoWorkEventArgs e) => {
		///		bool connect = (bool)(((object[])e.Argument)[0]);
		///		if (connect)
		///		{
		/// 		messenger.Connect();
		///		}
		///		else
		///		{
		/// 		messenger.Reconnect();
		///		}
		/// };
		/// bw.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) => {
		/// };
		/// bw.RunWorkerAsync(new object[] { true });
		/// </remarks>
		void ReconnectAsync();

		/// <summary>
		/// Disconnects from the iris server
		/// </summary>
		void Disconnect();

		/// <summary>
		/// Unregisters all services and frees up all trapped references to this iris client
		/// </summary>
		bool Close();
		#endregion Connectivity

		#region Registration
		/// <summary>
		/// Add a registration for the specified name.  The registration will be defaulted to non-default
		/// and will use unlimited distribution (fan-out).
		/// </summary>
		/// <param name="name">registration name</param>
		void AddRegistration(string name);

		/// <summary>
		/// Add a registration for the specified name with the specified default.
		/// The registration will use unlimited distribution (fan-out).
		/// </summary>
		/// <param name="name">registration name</param>
		/// <param name="isDefault">default registration</param>
		void AddRegistration(string name, bool isDefault);

		/// <summary>
		/// Add a registration with the specified distribution type.  The registration will be defaulted to non-default.
		/// </summary>
		/// <param name="name">registration name</param>
		/// <param name="groupType">distribution type to use</param>
		void AddRegistration(string name, GroupType groupType);

		/// <summary>
		/// Add a registration with the specified distribution type and default.
		/// </summary>
		/// <param name="name">registration name</param>
		/// <param name="groupType">distribution type to use</param>
		/// <param name="isDefault">default registration</param>
		void AddRegistration(string name, GroupType groupType, bool isDefault);

		/// <summary>
		/// Remove a registration from this service by name
		/// </summary>
		/// <param name="name">registration name</param>
		void RemoveRegistration(string name);
		#endregion Registration

		#region Lookup
		/// <summary>
		/// Retrieves the int id value assigned to the given registration.
		/// If registration is not found, null is returned.
		/// </summary>
		/// <param name="name">name of the registration</param>
		/// <returns>int id if found, otherwise null</returns>
		int? LookupRegistrationIdForName(String name);

		/// <summary>
		/// Retrieve the int id value assigned to the given registrations.
		/// If the registration is not found, an exception is thrown.
		/// </summary>
		/// <param name="name">name of the registration</param>
		/// <returns>int id if found</returns>
		int GetRegistrationId(String name);

		/// <summary>
		/// Retrieves the original registration name based on its int id value
		/// </summary>
		/// <param name="id">id for the registration</param>
		/// <returns>registration name, if found, otherwise null</returns>
		string LookupNameForRegistrationId(int id);
		#endregion Lookup

		#region Subscription Management
		/// <summary>
		/// The one-argument forms act on DefaultRegistration, which must be clear when more than
		/// one registration exists.
		/// </summary>
		void Subscribe(string irisClientType);
		void Subscribe(string irisClientType, string registrationName);

		void Unsubscribe(string irisClientType);
		void Unsubscribe(string irisClientType, string registrationName);
		#endregion Subscription Management

		#region Resource Management
		/// <summary>
		/// Deconstruct the messenger and shut down any resources being held by the instance.
		/// New instances of IrisMessenger will not attempt to reconnect to the same iris client runtime name 
		/// if disposed instances are held in memory
		/// </summary>
		void Dispose();
		#endregion Resource Management

		#region Public Events
		/// <summary>
		/// Event fired when there is an error condition
		/// </summary>
		event EventHandler<IrisErrorEventArgs> Error;

		/// <summary>
		/// Event fired when a message is received
		/// </summary>
		event EventHandler<IrisMessageEventArgs> Message;

		/// <summary>
		/// Event fired whex a loggable response message is received
		/// </summary>
		event EventHandler<IrisResponseMessageEventArgs> ResponseMessage;

		/// <summary>
		/// Event fired when an event message is received on a subscribed client type
		/// </summary>
		event EventHandler<IrisEventArgs> Event;

		/// <summary>
		/// Event fired when a loggable event occurs
		/// </summary>
		event EventHandler<LogEventArgs> Log;

		/// <summary>
		/// Event fired when there is a Connection Status Change
		/// </summary>
		event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;
		#endregion Public Events
	}
}
