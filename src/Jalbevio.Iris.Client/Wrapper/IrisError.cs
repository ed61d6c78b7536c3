using System;
using System.Text;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Exception made from a Core Error: the message is the Error's description and the inner
	/// exception is the Error's exception.
	/// </summary>
	public class IrisError : Exception
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="error">the Core error to wrap</param>
		public IrisError(Error error)
			: base(error.Description, error.Exception)
		{
			Type = error.Type;
			// The failed message comes from the Error's Message, or from its Body when it has
			// no Message; with neither it stays null.
			if (error.Message != null)
			{
				IrisMessage = IrisMessage.Parse(error.Message);
			}
			else if (error.Body != null)
			{
				IrisMessage = IrisMessage.Parse(Encoding.UTF8.GetString(error.Body));
			}
		}

		/// <summary>
		/// Type of the error
		/// </summary>
		public IrisErrorType Type { get; private set; }

		/// <summary>
		/// The message that failed, or null when the error carries none
		/// </summary>
		public IrisMessage IrisMessage { get; private set; }
	}
}
