using System;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Wrapper;

namespace Jalbevio.Iris.Client.Service
{
	/// <summary>
	/// Interface defining the service
	/// </summary>
	public interface IIrisService : IIrisMessageSender, IDisposable
	{
		#region Public Fields
		/// <summary>
		/// Fires when there is a Connection Status Change
		/// </summary>
		event EventHandler<ConnectionEventArgs> StatusChanged;

		/// <summary>
		/// The underlying IrisMessenger for this service
		/// </summary>
		IIrisMessenger IrisMessenger
		{
			// The service sends through this messenger and shares its connection.
			get;
		}

		/// <summary>
		/// The connection status of this service
		/// </summary>
		IrisConnectionStatus Status
		{
			get;
		}
		#endregion Public Fields
	}
}
