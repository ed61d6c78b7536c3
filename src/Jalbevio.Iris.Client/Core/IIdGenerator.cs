using System;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Generates IDs for inbound and outbound messages.
	/// Responses are checked against generated IDs to ensure that responses are routed to
	/// the correct requestors.  For this reason, implementations of this interface MUST be
	/// thread safe and must NEVER collide, even over thread boundaries.
	/// </summary>
	public interface IIdGenerator
	{
		/// <summary>
		/// Generates a new Message ID
		/// </summary>
		/// <returns></returns>
		String newId();
	}
}
