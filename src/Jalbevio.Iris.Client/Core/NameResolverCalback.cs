namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Callback interface for when names are resolved
	/// </summary>
	/// <param name="name">Name being resolved</param>
	/// <param name="clientId">Client Id of the Server for the name</param>
	public delegate void NameResolverCalback (string name, int? clientId);
}
