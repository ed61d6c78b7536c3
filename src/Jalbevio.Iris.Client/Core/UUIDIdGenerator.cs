/*
 * Produces each new id as a freshly generated GUID string in hyphenated form.
 */
using System;

namespace Jalbevio.Iris.Client.Core
{
  public class UUIDIdGenerator : IIdGenerator
  {
    public string newId()
    {
      return Guid.NewGuid().ToString();
    }
  }
}
