/*
 * Keeps a two-way mapping between names and integer client ids, with every dictionary access made
 * under one lock. Both dictionaries point at the same CacheEntry, so each pair is a single shared
 * object reachable from either key. Removal either deletes the pair or only flags the entry as
 * removed. A flagged pair makes lookups return null but keeps both keys until AddMapping replaces
 * it or EmptyCache clears everything. Lookups and removals of absent keys log the failure and
 * return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using Common.Logging;

namespace Jalbevio.Iris.Client.Core.Impl
{
  public class ResolvedNameCache : IResolvedNameCache
  {
    private static readonly ILog _log = LogManager.GetLogger(typeof(ResolvedNameCache));

    public void AddMapping(string name, int clientId)
    {
      _log.Debug(m => m("AddMapping:  IN - name={0}, clientId={1}", name, clientId));

      lock (_lockObj)
      {
        // Dropping both keys, and the other side of any pair they were in, lets the Adds below
        // replace an existing name or id instead of throwing on a duplicate key or leaving a stale pair.
        CacheEntry oldEntry;
        if (_mapNameToId.TryGetValue(name, out oldEntry))
        {
          _mapIdToName.Remove(oldEntry.Id);
        }
        if (_mapIdToName.TryGetValue(clientId, out oldEntry))
        {
          _mapNameToId.Remove(oldEntry.Name);
        }
        _mapNameToId.Remove(name);
        _mapIdToName.Remove(clientId);

        // A fresh entry also drops any removed flag left by a soft removal. Example:
        // AddMapping("a",1) then AddMapping("b",1) discards "a", so Get("a") returns null and
        // Get(1) returns "b".
        var cacheEntry = new CacheEntry(name, clientId);

        _mapNameToId.Add(name, cacheEntry);
        _mapIdToName.Add(clientId, cacheEntry);
      }

      _log.Debug("AddMapping:  OUT");
    }

    public int? RemoveMapping(string name)
    {
      // Defaults to a hard delete of both keys.
      return RemoveMapping(name, true);
    }

    public int? RemoveMapping(string name, bool delete)
    {
      _log.Debug(m => m("RemoveMapping:  IN - name={0}", name));

      int? clientId = null;

      lock (_lockObj)
      {
        try
        {
          CacheEntry cacheEntry;
          // With delete the pair leaves both maps; without it the shared entry is only flagged, so
          // Get on either key returns null while the pair stays stored.
          if (delete)
          {
            clientId = _mapNameToId[name].Id;
            _mapNameToId.Remove(name);
            _mapIdToName.Remove(clientId.Value);
          }
          else
          {
            cacheEntry = _mapNameToId[name];
            cacheEntry.IsRemoved = true;
            clientId = cacheEntry.Id;
          }
        }
        catch (Exception e)
        {
          // An absent name makes the indexer throw; the failure is logged and null is returned.
          _log.Error("RemoveMapping:  Missing data for name=" + name, e);
        }
      }

      _log.Debug(m => m("RemoveMapping:  OUT - clientId={0}", clientId));
      return clientId;
    }

    public string RemoveMapping(int clientId)
    {
      return RemoveMapping(clientId, true);
    }

    public string RemoveMapping(int clientId, bool delete)
    {
      _log.Debug(m => m("RemoveMapping:  IN - clientId={0}", clientId));

      string name = null;

      lock (_lockObj)
      {
        try
        {
          CacheEntry cacheEntry;
          // Mirrors the name overload from the id side, so a missing id leaves name null.
          if (delete)
          {
            name = _mapIdToName[clientId].Name;
            _mapIdToName.Remove(clientId);
            _mapNameToId.Remove(name);
          }
          else
          {
            cacheEntry = _mapIdToName[clientId];
            cacheEntry.IsRemoved = true;
            name = cacheEntry.Name;
          }
        }
        catch (Exception e)
        {
          _log.Error("RemoveMapping:  Missing data for clientId=" + clientId, e);
        }
      }

      _log.Debug("RemoveMapping:  OUT - name=" + name);
      return name;
    }

    public void EmptyCache()
    {
      _log.Debug("EmptyCache:  IN");

      lock (_lockObj)
      {
        _mapIdToName.Clear();
        _mapNameToId.Clear();
      }

      _log.Debug("EmptyCache:  OUT");
    }

    public int? Get(string name)
    {
      _log.Debug("Get:  IN - name=" + name);

      int? clientId = null;
      try
      {
        CacheEntry cacheEntry = null;
        lock (_lockObj)
        {
          // Only the dictionary read is locked; IsRemoved is checked on the shared entry after the
          // lock is released.
          cacheEntry = _mapNameToId[name];
        }

        if (cacheEntry.IsRemoved == false)
        {
          clientId = cacheEntry.Id;
        }
      }
      catch (Exception)
      {
        // Reached for an absent name, so callers get null both for unknown names and for
        // soft-removed ones.
        _log.WarnFormat("Get:  Name '{0}' not found.", name);
      }

      _log.Debug(m => m("Get:  OUT - clientId={0}", clientId));
      return clientId;
    }

    public string Get(int clientId)
    {
      _log.Debug(m => m("Get:  IN - clientId={0}", clientId));

      string name = null;
      try
      {
        CacheEntry cacheEntry = null;
        lock (_lockObj)
        {
          cacheEntry = _mapIdToName[clientId];
        }

        if (cacheEntry.IsRemoved == false)
        {
          name = cacheEntry.Name;
        }
      }
      catch (Exception)
      {
        _log.WarnFormat("Get:  ClientId '{0}' not found.", clientId);
      }

      _log.Debug("Get:  OUT - name=" + name);
      return name;
    }

    /// <summary>
    /// Guards both dictionaries together so the two sides are never seen half-updated.
    /// </summary>
    private object _lockObj = new object();

    private Dictionary<string, CacheEntry> _mapNameToId = new Dictionary<string,CacheEntry> ();
    private Dictionary<int, CacheEntry> _mapIdToName = new Dictionary<int, CacheEntry>();

    /// <summary>
    /// Shared by both maps; Name and Id are fixed once constructed and only IsRemoved changes.
    /// </summary>
    private class CacheEntry
    {
      public CacheEntry(string name, int id)
      {
        Name = name;
        Id = id;
        IsRemoved = false;
      }

      public string Name { get; private set; }
      public int Id { get; private set; }
      public bool IsRemoved { get; set; }
    }
  }
}
