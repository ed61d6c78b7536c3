using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries a message received by one registration.
	/// </summary>
	public class IrisMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Name of the registration that received the message
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The message received
		/// </summary>
		public IrisMessage Message { get; set; }
	}
}
