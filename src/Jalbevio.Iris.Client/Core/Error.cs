/*
 * Holds one client-side error: its IrisErrorType, a description, and optionally the Message,
 * Exception and raw body bytes involved. The five constructors fill different subsets of these and
 * leave the rest null, and read-only properties expose them. Equals treats two errors as equal
 * only when every part matches, with bodies compared byte by byte. GetHashCode uses only the type,
 * so equal errors always share a hash.
 */
using System;

namespace Jalbevio.Iris.Client.Core
{
  public class Error
  {
    private IrisErrorType _errorType;
    private string _description;
    private Message _msg;
    private Exception _exception;
    private byte[] _msgBody;

    /// <summary>
    /// Fills every part, though msg, exception and msgBody may each still be passed as null.
    /// </summary>
    public Error(IrisErrorType errorType, string description, Message msg, Exception exception, byte[] msgBody)
    {
      _errorType = errorType;
      _description = description;
      _msg = msg;
      _exception = exception;
      _msgBody = msgBody;
    }

    public Error(IrisErrorType errorType, string description, Message msg)
    {
      _errorType = errorType;
      _description = description;
      _msg = msg;
    }

    public Error(IrisErrorType errorType, string description, Exception exception)
    {
      _errorType = errorType;
      _description = description;
      _exception = exception;
    }

    public Error(IrisErrorType errorType, string description, byte[] msgBody)
    {
      _errorType = errorType;
      _description = description;
      _msgBody = msgBody;
    }

    public Error(IrisErrorType errorType, string description)
    {
      _errorType = errorType;
      _description = description;
    }

    public IrisErrorType Type
    {
      get { return _errorType; }
    }

    public string Description
    {
      get { return _description; }
    }

    public Message Message
    {
      get { return _msg; }
    }

    public Exception Exception
    {
      get { return _exception; }
    }

    public byte[] Body
    {
      get { return _msgBody; }
    }

    /// <summary>
    /// Only the type, description and exception are written; message and body are left out. A null
    /// exception renders as an empty attribute value.
    /// </summary>
    public override string ToString()
    {
      return string.Format("<Error type=\"{0}\" description=\"{1}\" exception=\"{2}\" />", Type, Description, Exception);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      Error other = obj as Error;
      if (other == null)
      {
        return false;
      }

      bool sameType = Type == other.Type;
      // Null-safe comparisons count two nulls as equal and a null against a non-null as unequal;
      // Message and Exception use their own Equals.
      bool sameDescription = (Description == null && other.Description == null)
        || (Description != null && Description.Equals(other.Description));
      bool sameMessage = (Message == null && other.Message == null)
        || (Message != null && Message.Equals(other.Message));
      bool sameException = (Exception == null && other.Exception == null)
        || (Exception != null && Exception.Equals(other.Exception));
      // Arrays compare by content, not reference, so errors built from separate copies of the same
      // bytes are equal.
      bool sameBody = (Body == null && other.Body == null)
        || (Body != null && other.Body != null && CompareMsgBodies(Body, other.Body));

      return sameType && sameDescription && sameMessage && sameException && sameBody;
    }

    /// <summary>
    /// Hashing the type alone stays consistent with Equals, because equal errors must share a type;
    /// errors that differ only in other parts collide.
    /// </summary>
    public override int GetHashCode()
    {
      return Type.GetHashCode();
    }

    private bool CompareMsgBodies(byte[] first, byte[] second)
    {
      // Different lengths short-circuit; otherwise the first mismatch returns false, e.g. {1,2}
      // against {1,3} fails at index 1.
      if (first.Length != second.Length)
      {
        return false;
      }

      for (int i = 0; i < first.Length; i++)
      {
        if (first[i] != second[i])
        {
          return false;
        }
      }

      return true;
    }
  }
}
