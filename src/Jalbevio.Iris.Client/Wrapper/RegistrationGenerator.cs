using System;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Delegate for generating an IIrisClient
	/// </summary>
	/// <param name="name">name of the registration</param>
	/// <param name="clientType">client type of the registration</param>
	/// <param name="groupType">distribution type</param>
	/// <param name="username">username</param>
	/// <param name="password">password</param>
	/// <returns></returns>
	public delegate IIrisClient RegistrationGenerator(string name, string clientType, GroupType groupType, string username, string password);
}
