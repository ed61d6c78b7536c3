using System;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Delegate for generating an IIris instance
	/// </summary>
	/// <param name="servers">Array of servers to check</param>
	/// <param name="statusListener">iris object to listen for connection state changes</param>
	/// <returns></returns>
	public delegate IIris IrisGenerator (ServerData[] servers, IIrisStatusListener statusListener);
}
