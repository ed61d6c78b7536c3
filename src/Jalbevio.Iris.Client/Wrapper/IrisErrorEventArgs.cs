using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries an error raised for one registration.
	/// </summary>
	public class IrisErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Name of the registration the error belongs to
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The error
		/// </summary>
		public IrisError Error { get; set; }
	}
}
