using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries a published event received by one registration.
	/// </summary>
	public class IrisEventArgs : EventArgs
	{
		/// <summary>
		/// Name of the registration that received the event
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The event received
		/// </summary>
		public IrisEvent Event { get; set; }
	}
}
