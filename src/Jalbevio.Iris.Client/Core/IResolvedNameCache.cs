using System.Linq;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Interface for an object containing a cache of resolved names
	/// </summary>
	public interface IResolvedNameCache
	{
		/// <summary>
		/// Registers a new name in the cache
		/// </summary>
		/// <param name="name"></param>
		/// <param name="clientId"></param>
		/// <returns></returns>
		void AddMapping(string name, int clientId);

		/// <summary>
		/// Get the clientId for a given name, remove it from the cache and
		/// return the clientId for the name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		int? RemoveMapping(string name);

		/// <summary>
		/// Get the clientId for a given name, optionally remove it from the cache and
		/// return the clientId for the name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		int? RemoveMapping(string name, bool delete);

		/// <summary>
		/// Get the name for a given clientId, remove it from the cache and
		/// return the path for the clientId
		/// </summary>
		/// <param name="clientId"></param>
		/// <returns></returns>
		string RemoveMapping(int clientId);

		/// <summary>
		/// Get the name for a given clientId, optionally remove it from the cache and
		/// return the path for the clientId
		/// </summary>
		/// <param name="clientId"></param>
		/// <returns></returns>
		string RemoveMapping(int clientId, bool delete);

		/// <summary>
		/// Empties the cache, clearing all cached resolutions
		/// </summary>
		void EmptyCache();

		/// <summary>
		/// Gets the cached resolution for a given name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		int? Get(string name);

		/// <summary>
		/// Gets the cached resolution for a given client id
		/// </summary>
		/// <param name="clientId"></param>
		/// <returns></returns>
		string Get(int clientId);
	}
}
