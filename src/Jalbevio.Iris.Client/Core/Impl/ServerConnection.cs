/*
 * Maintains one TCP or TLS connection to an Iris server and exchanges framed messages over it: a
 * 20-byte big-endian header, then a body of the length the header declares. Connect shuffles the
 * server list and tries each entry in turn until one opens. It then starts a background thread
 * that reads frames, turns them into Message objects and passes them to the incoming-message
 * handler. Send writes frames from the caller's thread and locks the stream so concurrent sends
 * don't interleave. State changes from either thread go to the optional status handler, and a
 * two-way table translates client-type names to the header's type byte and back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Common.Logging;

namespace Jalbevio.Iris.Client.Core.Impl
{
	public class ServerConnection : IServerConnection
	{
    #region private statics

    private static readonly ILog _log = LogManager.GetLogger(typeof(ServerConnection));

    /// <summary>
    /// Header layout by offset: version 0, client type 1, scrambler index 2, hop count 3, flags
    /// 4-5, error 6-7, source 8-11, dest 12-15, body length 16-19. Every multi-byte field is in
    /// network byte order.
    /// </summary>
    private static readonly int HEADER_SIZE = 4 + 4 + 4 + 4 + 4;
    private static readonly int VERSION_OFFSET = 0;
    private static readonly int CLIENT_TYPE_OFFSET = 1;
    private static readonly int SCRAMBLER_INDEX_OFFSET = 2;
    private static readonly int HOPCOUNT_OFFSET = 3;
    private static readonly int FLAGS_OFFSET = 4;
    private static readonly int ERROR_OFFSET = 6;
    private static readonly int SOURCE_OFFSET = 8;
    private static readonly int DEST_OFFSET = 12;
    private static readonly int BODYLENGTH_OFFSET = 16;
    #endregion

    private IncomingMessageHandler _incomingMessageHandler;
    private ConnectionStatusChangeHandler _connectionStatusChangeHandler;

    private Thread _workerThread;

    private ServerData[] _servers;
    private ConnectionState _connectionState;

    private TcpClient _client;
    private Stream _clientStream;

    /// <summary>
    /// Set by Disconnect before it closes the socket, so the reader thread leaves its loop and does
    /// not log the resulting read failure as an error.
    /// </summary>
    private bool _stopRequested;

    private Dictionary<string, byte> _clientTypeMap = new Dictionary<string, byte>();
    private Dictionary<byte, string> _reverseClientTypeMap = new Dictionary<byte, string>();
    /// <summary>
    /// Restored by ResetClientTypeMap at construction and on every Connect. Each byte value may
    /// appear only once, because the reverse table is built from these values.
    /// </summary>
    private Dictionary<string, byte> _defaultClientTypeMap = new Dictionary<string, byte>()
    { 
      { "Unknown",             0 },
      { "JukeboxServer",       1 },
      { "Jukebox",             2 },
      { "SelectorServer",      3 },
      { "Selector",            4 },
      { "MobileServer",        5 },
      { "RealtimeServer",      6 },
      { "IrisServer",          7 },
      { "Administrator",       8 },
      { "GameChannel",         9 },
      { "TvServer",           10 },
      { "TvClient",           11 },
      { "MobileGameDevice",   12 },
      { "MobileMusicDevice",  13 }
    };

    public ServerConnection(IncomingMessageHandler incomingMessageHandler, ConnectionStatusChangeHandler connectionStatusChangeHandler)
    {
      _incomingMessageHandler = incomingMessageHandler;
      _connectionStatusChangeHandler = connectionStatusChangeHandler;
      ResetClientTypeMap();
		}

    public ServerConnection(IncomingMessageHandler incomingMessageHandler)
      : this(incomingMessageHandler, null)
    {
    }

    public bool Connect(ServerData[] servers)
    {
      _log.Debug(m => m("Connect:  IN - servers.Length={0}", servers.Length));

      _servers = servers;
      // The shuffled order is stored in _servers, so Reconnect retries in that same order without
      // reshuffling.
      shuffle(_servers);
      bool result = Connect();

      _log.Debug(m => m("Connect:  OUT - result={0}", result));
      return result;
    }

    private bool Connect()
    {
      _log.Debug("Connect:  IN");

      ResetClientTypeMap();

      // Array.Find stops at the first server for which ConnectToServer returns true; its return
      // value is ignored and success is read from State instead.
      Array.Find<ServerData>(_servers, ConnectToServer);

      bool result = (State == ConnectionState.Connected);

      _log.Debug(m => m("Connect:  OUT - result={0}", result));
      return result;
    }

    private bool ConnectToServer(ServerData server)
    {
      _log.Debug(m => m("ConnectToServer:  IN - server={0}", server));

      _stopRequested = false;

      string host = "";
      // Used when the entry has no port: "hostname" connects on 1234 and "hostname:5000" on 5000.
      // Two or more colons throw ArgumentException, and a non-numeric port makes int.Parse throw;
      // both are raised outside the try and escape Connect.
      int port = 1234;

      string[] hostPort = server.Server.Split(':');
      if (hostPort.Length == 2)
      {
        host = hostPort[0];
        port = int.Parse(hostPort[1]);
      }
      else if (hostPort.Length == 1)
      {
        host = hostPort[0];
      }
      else
      {
        throw new ArgumentException("Connect:  Invalid host format.  host = \"" + server.Server + "\"");
      }

      try
      {
        _client = new TcpClient(host, port);

        if (server.IsSecure)
        {
          // The callback accepts the certificate only when there are no SSL policy errors. A
          // failed handshake returns false, so Find moves on to the next server.
          SslStream ssl = new SslStream(_client.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
          try
          {
            ssl.AuthenticateAsClient(host);
            _clientStream = ssl;
          }
          catch (AuthenticationException exception)
          {
            _log.Error("Connect:  SSL authentication failure.", exception);
            return false;
          }
        }
        else
        {
          _clientStream = _client.GetStream();
        }

        // The reader starts before State becomes Connected, so a frame can reach the message
        // handler before the status handler hears of the connection.
        _workerThread = new Thread(SocketReader);
        _workerThread.Name = "IrisSocketReader";
        _workerThread.Start();
        State = ConnectionState.Connected;
      }
      catch (Exception e)
      {
        // Any failure to open the socket or stream is logged and returns false, so the next server
        // is tried.
        _log.Error("Connect:  ", e);
        return false;
      }

      _log.Debug("Connect:  OUT - result=True");
      return true;
    }

    private static bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    public bool Reconnect()
    {
      _log.Debug("Reconnect:  IN");

      _log.Trace("Reconnect:  Disconnecting...");
      // Waits up to 10 seconds for the reader thread before going through the servers again.
      Disconnect(10000);

      _log.Trace("Reconnect:  Connecting...");
      bool result = Connect();

      _log.Debug(m => m("Reconnect:  OUT - result={0}", result));
      return result;
    }

    private void SocketReader()
    {
      _log.Debug("SocketReader:  IN");

      // offset is shared by the header and body loops and is reset to 0 after each frame; without
      // the reset the next header would start filling mid-buffer.
      byte[] headerBuff = new byte[HEADER_SIZE];
      int offset = 0;

      while (!_stopRequested)
      {
        try
        {
          _log.Trace("SocketReader:  Reading header ...");

          // Fill the header buffer
          while (offset < HEADER_SIZE)
          {
            // Read may return fewer bytes than requested, so the loop runs until all 20 arrive. A
            // zero return means the peer closed, which ends the reader through the outer catch.
            int bytesRead = _clientStream.Read(headerBuff, offset, HEADER_SIZE - offset);
            if (bytesRead == 0)
            {
              _log.Trace("SocketReader:  EOF on socket stream.");
              throw new System.IO.IOException("EOF on socket stream");
            }

            offset += bytesRead;
            _log.Trace(m => m("SocketReader:  Read {0} header bytes.  Offset={1}", bytesRead, offset));
          }

          int bodyLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(headerBuff, BODYLENGTH_OFFSET));

          _log.Trace(m => m("SocketReader:  bodyLength={0}", bodyLength));
          // A length field with its top bit set decodes as negative and ends the connection the
          // same way EOF does.
          if (bodyLength < 0)
          {
            throw new System.IO.IOException("Invalid body length " + bodyLength);
          }

          // Fill the body buffer as the bytes arrive
          byte[] bodyBuff;
          using (MemoryStream bodyStream = new MemoryStream())
          {
            // Chunks hold at most 8192 bytes, so a 20000-byte body takes at least three reads
            // (8192, 8192, 3616). A zero length allocates an empty chunk, skips the loop and
            // yields an empty body.
            byte[] chunk = new byte[Math.Min(bodyLength, 8192)];
            offset = 0;
            while (offset < bodyLength)
            {
              int bytesRead = _clientStream.Read(chunk, 0, Math.Min(chunk.Length, bodyLength - offset));
              if (bytesRead == 0)
              {
                _log.Trace("SocketReader:  EOF on socket stream.");
                throw new System.IO.IOException("EOF on socket stream");
              }
              bodyStream.Write(chunk, 0, bytesRead);
              offset += bytesRead;
              _log.Trace(m => m("SocketReader:  Read {0} body bytes.  Offset={1}", bytesRead, offset));
            }
            bodyBuff = bodyStream.ToArray();
          }

          // Translate byte content into an Iris Message object
          if (headerBuff[VERSION_OFFSET] == 1)
          {
            byte clientType = headerBuff[CLIENT_TYPE_OFFSET];
            byte scramblerIndex = headerBuff[SCRAMBLER_INDEX_OFFSET];
            short flags = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(headerBuff, FLAGS_OFFSET));
            short error = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(headerBuff, ERROR_OFFSET));
            int source = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(headerBuff, SOURCE_OFFSET));
            int dest = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(headerBuff, DEST_OFFSET));

            // A type byte missing from the reverse table becomes "Unknown".
            Message msg = new Message(dest, source, ClientTypeIdToName(clientType), scramblerIndex, flags, error, bodyBuff);

            try
            {
              // The handler runs on the reader thread; its exceptions are logged and swallowed so
              // that one failed call doesn't drop the connection.
              _incomingMessageHandler(msg);
            }
            catch (Exception e)
            {
              _log.Error("SocketReader:  _incomingMessage handler thread an exception.  Continuing...", e);
            }

            bodyBuff = null;
            offset = 0;
          }
          else
          {
            // The body was already consumed, so the stream stays aligned on the next header and
            // only this frame is lost.
            _log.Error("SocketReader:  Recieved unknown Iris version number.");
            offset = 0;
          }
        }
        catch (Exception e)
        {
          try
          {
            // Every read error or EOF lands here: the stream is closed, State becomes Disconnected
            // and this thread ends without reconnecting.
            _clientStream.Close();
          }
          catch (Exception)
          {
            _log.Error("SocketReader:  Error closing Iris client stream.");
          }

          if (!_stopRequested)
          {
            _log.Error("SocketReader:  The socket was closed.", e);
          }

          // Calls the status handler with false, on the reader thread.
          State = ConnectionState.Disconnected;
          break;
        }
      }

      _log.Debug("SocketReader:  OUT");
    }

    public void Disconnect(int timeout)
    {
      _log.Debug(m => m("Disconnect:  IN - timeout = {0}", timeout));

      try
      {
        // Setting the flag before closing means the read failure caused by the close is not logged
        // as an error.
        _stopRequested = true;
              
        if (_client != null)
        {
          // Closing the client unblocks the reader's pending Read so that Join can return.
          _client.Close();
        }

        // A reader still alive after timeout milliseconds is aborted. Exceptions anywhere in this
        // block are logged, not thrown.
        if (!_workerThread.Join(timeout))
        {
          _log.Error(m => m("Disconnect:  SocketReader thread did not terminate within {0} milliseconds.  Aborting thread.",
                            timeout));
          _workerThread.Abort();
        }

        _clientStream = null;
        _client = null;

        // The status handler is called with false here as well, so after a reader-side disconnect
        // it can hear of it twice.
        State = ConnectionState.Disconnected;
      }
      catch (Exception e)
      {
        _log.Error("Disconnect:  ", e);
      }

      _log.Debug("Disconnect:  OUT");
    }

    public void Send(Message m)
    {
      _log.Debug(m2 => m2("Send:  IN - m={0}", m));

      // Fields go to the same offsets SocketReader decodes, in network byte order. The hop count
      // is sent one higher than the message's own value, and an unknown client type name is sent
      // as 0.
      byte[] buff = new byte[HEADER_SIZE];

      // Version
      buff[VERSION_OFFSET] = 1;

      // Client type
      buff[CLIENT_TYPE_OFFSET] = ClientTypeNameToId(m.ClientType);

      // Scrambler index
      buff[SCRAMBLER_INDEX_OFFSET] = (byte)m.ScramblerIndex;

      // Hop count
      buff[HOPCOUNT_OFFSET] = (byte)(m.HopCount + 1);

      // Flags
      byte[] flags = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Flags));
      Array.Copy(flags, 0, buff, FLAGS_OFFSET, 2);

      // Error
      byte[] error = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Error));
      Array.Copy(error, 0, buff, ERROR_OFFSET, 2);

      // Source
      byte[] source = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Source));
      Array.Copy(source, 0, buff, SOURCE_OFFSET, 4);

      // Dest
      byte[] dest = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Dest));
      Array.Copy(dest, 0, buff, DEST_OFFSET, 4);

      // Body Length
      byte[] bodyLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m.Body.Length));
      // The length is taken from m.Body itself, so the header matches the body bytes written next.
      Array.Copy(bodyLength, 0, buff, BODYLENGTH_OFFSET, 4);

      // Send header and body
      try
      {
        // Locking the stream keeps one frame's header and body contiguous when several threads
        // send. Write failures are logged and Send returns normally.
        lock (_clientStream)
        {
          _clientStream.Write(buff, 0, HEADER_SIZE);
          _clientStream.Write(m.Body, 0, m.Body.Length);
        }
      }
      catch (Exception e)
      {
        _log.Error(m2 => m2("Send:  Error sending message - m={0}", m), e);
      }

      _log.Debug("Send:  OUT");
    }

    public ConnectionState State
    {
      get { return _connectionState; }
      private set
      {
        _connectionState = value;
        if (_connectionStatusChangeHandler != null)
        {
          // Called synchronously on whichever thread changes State, with true only for Connected.
          _connectionStatusChangeHandler(_connectionState == ConnectionState.Connected);
        }
      }
    }

    #region client type name and id mapping methods

    /// <summary>
    /// Assigning stores the given dictionary as the forward table and rebuilds the reverse one. A
    /// duplicate byte value makes Add throw after the forward table has already been replaced.
    /// </summary>
    public Dictionary<string, byte> ClientTypeMap
    {
      set
      {
        _clientTypeMap = value;

        _reverseClientTypeMap.Clear();
        foreach (KeyValuePair<string, byte> mapEntry in _clientTypeMap)
        {
          _reverseClientTypeMap.Add(mapEntry.Value, mapEntry.Key);
        }
      }
    }

    public void ResetClientTypeMap()
    {
      ClientTypeMap = _defaultClientTypeMap;
    }

    /// <summary>
    /// Names missing from the table map to 0, which the default table calls "Unknown".
    /// </summary>
    private byte ClientTypeNameToId(string name)
    {
      byte result;
      if (!_clientTypeMap.TryGetValue(name, out result))
      {
        result = 0;
      }

      return result;
    }

    private string ClientTypeIdToName(byte id)
    {
      string result;
      if (!_reverseClientTypeMap.TryGetValue(id, out result))
      {
        result = "Unknown";
      }

      return result;
    }

    #endregion

    #region utility methods

    /// <summary>
    /// In-place Fisher-Yates shuffle: each slot from the end is swapped with a random index at or
    /// before it. For 3 items, i=3 picks j in 0..2 for slot 2, then i=2 picks j in 0..1 for slot 1.
    /// </summary>
    private void shuffle(Array a)
    {
      Random r = new Random();
      for (int i = a.Length; i > 1; i--)
      {
        int j = r.Next(i);

        // Swap objects
        Object o = a.GetValue(j);
        a.SetValue(a.GetValue(i - 1), j);
        a.SetValue(o, i - 1);
      }
    }

    #endregion
  }
}
