using System;

namespace Jalbevio.Iris.Client.Core
{
  /// <summary>
  /// Enum describing an Iris Client Group Type
  /// </summary>
  public enum GroupType : byte
  {
    /// <summary>
    /// The stored value is one byte, in this order, starting at 0.
    /// </summary>
    Single,
    Balanced,
    Broadcast
  }
}
