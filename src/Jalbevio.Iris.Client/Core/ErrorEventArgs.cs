/*
 * Event payload that carries one Error to its handlers.
 */
using System;

namespace Jalbevio.Iris.Client.Core
{
  public class ErrorEventArgs : EventArgs
  {
    public ErrorEventArgs(Error err)
    {
      Error = err;
    }

    public Error Error { get; private set; }
  }
}
