using System.Linq;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Defines a method to be called to define the behavior upon disconnection from the iris server.
	/// This method should return the next waiting interval before trying to reconnect to the server.
	/// If a non-negative integer is returned, the messenger will attempt to reconnect in that number of
	/// milliseconds.
	/// If a negative value is returned, then the messenger will not try to reconnect.
	/// </summary>
	/// <param name="reconnectInterval">initial interval to wait before the first reconnection</param>
	/// <param name="attemptNumber">number of connection attempts attempted so far</param>
	/// <returns>the time in milliseconds to wait before the next atttempt, or -1 if the messenger should give up</returns>
	public delegate int ReconnectBehaviorDelegate(int reconnectInterval, int attemptNumber);
}
