namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Enumeration of possible error condition types for an Iris Service
	/// </summary>
	public enum IrisErrorType
	{
		/// <summary>
		/// The Error event args hold this type.
		/// </summary>
		RegistrationError,
		ConnectionError,
		DeliveryError,
		NameError
	}
}
