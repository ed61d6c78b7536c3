/*
 * Event payload that carries one Message to its handlers.
 */
using System;

namespace Jalbevio.Iris.Client.Core
{
  public class MessageEventArgs : EventArgs
  {
    public MessageEventArgs(Message msg)
    {
      Message = msg;
    }

    public Message Message { get; private set; }
  }
}
