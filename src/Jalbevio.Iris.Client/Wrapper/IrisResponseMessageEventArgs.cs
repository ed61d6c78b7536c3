using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries a response received by one registration that no SendMessageAndWait was waiting for.
	/// </summary>
	public class IrisResponseMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Name of the registration that received the response
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The response received
		/// </summary>
		public IrisResponseMessage Message { get; set; }
	}
}
