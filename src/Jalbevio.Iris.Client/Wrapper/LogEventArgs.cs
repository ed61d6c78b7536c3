using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries a log line raised by an IrisMessenger.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		/// <summary>
		/// If the line reports an error
		/// </summary>
		public bool IsError { get; set; }

		/// <summary>
		/// The text of the line
		/// </summary>
		public string Message { get; set; }
	}
}
