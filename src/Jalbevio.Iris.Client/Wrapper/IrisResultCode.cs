namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Result Codes for an Iris Response Message
	/// </summary>
	public enum IrisResultCode : byte
	{
		/// <summary>
		/// Values must fit one byte, because the body carries them through a byte cast.
		/// </summary>
		Success = 0,
		Failed = 1,
		InvalidArgument = 2,
		MissingArgument = 3,
		MacAddressNotFound = 4
	}
}
