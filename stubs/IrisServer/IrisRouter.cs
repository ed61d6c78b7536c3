// Stand-in for the Iris router, written for this library's tests and example: it speaks the
// framed wire format and the JSON control messages that Jalbevio.Iris.Client uses, on 127.0.0.1.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Jalbevio.Iris.Client.Core;

namespace IrisServer
{
    /// <summary>
    /// A small Iris router: registrations, name resolution, subscriptions, events, forwarding with
    /// ERR_NODEST bounces, heart beats and optional server pings, each connection on its own thread.
    /// </summary>
    public class IrisRouter
    {
        private const int HEADER_SIZE = 20;

        private readonly object _lock = new object();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly Dictionary<int, Registration> _registrations = new Dictionary<int, Registration>();
        private readonly HashSet<Tuple<int, string>> _subscriptions = new HashSet<Tuple<int, string>>();
        private readonly string _types;
        private TcpListener _listener;
        private X509Certificate2 _certificate;
        private int _nextId = 1;

        /// <param name="port">port to listen on; 0 takes any free port</param>
        public IrisRouter(int port)
        {
            Port = port;
            // "Unknown=0", then IrisClientType's constants numbered from 1.
            IEnumerable<string> names = typeof(IrisClientType).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral).Select(f => (string)f.GetRawConstantValue());
            _types = string.Join(",", new[] { "Unknown=0" }.Concat(names.Select((n, i) => n + "=" + (i + 1))));
        }

        /// <summary>The port; after Start, the port actually bound.</summary>
        public int Port { get; set; }
        /// <summary>With Username set, registrations must carry these credentials.</summary>
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>A PKCS#12 file: when set, the listener speaks TLS.</summary>
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
        /// <summary>When above 0, each connection gets a ServerPing this often.</summary>
        public int PingSeconds { get; set; }

        public void Start()
        {
            if (CertificateFile != null)
            {
                _certificate = X509CertificateLoader.LoadPkcs12FromFile(CertificateFile, CertificatePassword);
            }
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Console.WriteLine("Iris stand-in listening on 127.0.0.1:" + Port);
            TcpListener listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "IrisRouterAccept" }.Start();
        }

        /// <summary>Stops listening and closes every connection.</summary>
        public void Stop()
        {
            _listener.Stop();
            List<Connection> all;
            lock (_lock)
            {
                all = new List<Connection>(_connections);
            }
            foreach (Connection c in all)
            {
                c.Tcp.Close();
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true, Name = "IrisRouterConnection" }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped, perhaps before its first accept.
            }
        }

        private void Serve(TcpClient tcp)
        {
            Connection c = new Connection { Tcp = tcp };
            Timer ping = null;
            lock (_lock)
            {
                _connections.Add(c);
            }
            Console.WriteLine("Connection from " + tcp.Client.RemoteEndPoint);
            try
            {
                c.Stream = tcp.GetStream();
                if (_certificate != null)
                {
                    SslStream ssl = new SslStream(c.Stream);
                    ssl.AuthenticateAsServer(_certificate);
                    c.Stream = ssl;
                }
                if (PingSeconds > 0)
                {
                    ping = new Timer(o => SendControl(c, 0, "Command", "ServerPing", "MessageId", Guid.NewGuid().ToString()),
                                     null, PingSeconds * 1000, PingSeconds * 1000);
                }
                byte[] header = new byte[HEADER_SIZE];
                while (true)
                {
                    c.Stream.ReadExactly(header, 0, HEADER_SIZE);
                    byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16))];
                    c.Stream.ReadExactly(body, 0, body.Length);
                    Handle(c, header, body);
                }
            }
            catch (Exception e)
            {
                // The peer closed, Stop closed the socket, or the peer broke the protocol.
                if (!(e is IOException || e is ObjectDisposedException))
                {
                    Console.WriteLine("Connection error: " + e.Message);
                }
            }
            finally
            {
                if (ping != null)
                {
                    ping.Dispose();
                }
                Drop(c);
                tcp.Close();
                Console.WriteLine("Connection closed");
            }
        }

        private void Handle(Connection c, byte[] header, byte[] body)
        {
            short flags = BinaryPrimitives.ReadInt16BigEndian(header.AsSpan(4));
            int source = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
            int dest = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(12));

            if ((flags & Message.FLG_CTRL) != 0)
            {
                HandleControl(c, source, new RouterControlMessage(body));
            }
            else if ((flags & Message.FLG_EVENT) != 0)
            {
                List<Registration> targets = new List<Registration>();
                lock (_lock)
                {
                    Registration publisher;
                    if (_registrations.TryGetValue(source, out publisher))
                    {
                        foreach (Tuple<int, string> s in _subscriptions.Where(s => s.Item2 == publisher.ClientType))
                        {
                            targets.Add(_registrations[s.Item1]);
                        }
                    }
                }
                foreach (Registration t in targets)
                {
                    t.Connection.Write(Header(header[1], Message.FLG_EVENT, 0, source, t.Id, body.Length), body);
                }
            }
            else
            {
                Registration target;
                lock (_lock)
                {
                    _registrations.TryGetValue(dest, out target);
                }
                if (target != null)
                {
                    target.Connection.Write(header, body);
                }
                else
                {
                    // Bounced to the sender, with source and dest swapped.
                    c.Write(Header(header[1], Message.FLG_ERROR, Message.ERR_NODEST, dest, source, body.Length), body);
                }
            }
        }

        private void HandleControl(Connection c, int source, RouterControlMessage m)
        {
            string command = m.GetField("Command");
            switch (command)
            {
                case "ClientTypeMapRequest":
                    SendControl(c, source, "Command", "ClientTypeMapResponse", "Types", _types);
                    break;
                case "RegisterClient":
                    Register(c, m);
                    break;
                case "DeregisterClient":
                    int id = int.Parse(m.GetField("ClientId"));
                    lock (_lock)
                    {
                        Remove(id);
                    }
                    Console.WriteLine("Deregistered " + id);
                    SendControl(c, id, "Command", "DeregisterClient");
                    break;
                case "ResolveNames":
                    string name = m.GetField("Name");
                    Registration found;
                    lock (_lock)
                    {
                        found = _registrations.Values.FirstOrDefault(r => r.Name == name);
                    }
                    SendControl(c, source, "Command", "ResolveNames", "Name", name, "ClientId", found == null ? "0" : "" + found.Id,
                                "Status", found == null ? "NotFound" : "Success");
                    break;
                case "HeartBeat":
                    SendControl(c, source, "Command", "HeartBeat");
                    break;
                case "ServerPingResponse":
                    Console.WriteLine("Ping answered: " + m.GetField("MessageId"));
                    break;
                case "Subscribe":
                case "Unsubscribe":
                    lock (_lock)
                    {
                        Tuple<int, string> s = Tuple.Create(source, m.GetField("ClientType"));
                        if (command == "Subscribe" && _registrations.ContainsKey(source))
                        {
                            _subscriptions.Add(s);
                        }
                        else
                        {
                            _subscriptions.Remove(s);
                        }
                    }
                    break;
                default:
                    Console.WriteLine("Unknown command " + command);
                    break;
            }
        }

        private void Register(Connection c, RouterControlMessage m)
        {
            string name = m.GetField("ClientName");
            string clientType = m.GetField("ClientType");
            string status;
            int id = 0;
            lock (_lock)
            {
                if (Username != null && (m.GetField("Username") != Username || m.GetField("Password") != Password))
                {
                    status = "AuthenticationFailed";
                }
                else if (_registrations.Values.Any(r => r.Name == name))
                {
                    status = "NameInUse";
                }
                else
                {
                    id = _nextId++;
                    _registrations.Add(id, new Registration { Id = id, Name = name, ClientType = clientType, Connection = c });
                    status = "Success";
                }
            }
            Console.WriteLine("Register " + name + ": " + status + (id != 0 ? ", id " + id : ""));
            GroupType groupType = (GroupType)Enum.Parse(typeof(GroupType), m.GetField("GroupType"));
            RouterControlMessage response = new RegisterClientResponseMessage(id, status, name, clientType, groupType, m.GetField("Message.Id"));
            byte[] body = response.asBytes();
            c.Write(Header(0, Message.FLG_CTRL, 0, 0, id, body.Length), body);
        }

        /// <summary>Drops the registrations and subscriptions of a closed connection.</summary>
        private void Drop(Connection c)
        {
            lock (_lock)
            {
                _connections.Remove(c);
                foreach (Registration r in _registrations.Values.Where(r => r.Connection == c).ToList())
                {
                    Remove(r.Id);
                    Console.WriteLine("Deregistered " + r.Id + " (connection closed)");
                }
            }
        }

        private void Remove(int id)
        {
            _registrations.Remove(id);
            _subscriptions.RemoveWhere(s => s.Item1 == id);
        }

        private static void SendControl(Connection c, int dest, params string[] keyValues)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                fields.Add(keyValues[i], keyValues[i + 1]);
            }
            byte[] body = new RouterControlMessage(fields).asBytes();
            c.Write(Header(0, Message.FLG_CTRL, 0, 0, dest, body.Length), body);
        }

        private static byte[] Header(byte clientType, short flags, short error, int source, int dest, int bodyLength)
        {
            byte[] header = new byte[HEADER_SIZE];
            header[0] = 1;
            header[1] = clientType;
            BinaryPrimitives.WriteInt16BigEndian(header.AsSpan(4), flags);
            BinaryPrimitives.WriteInt16BigEndian(header.AsSpan(6), error);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), source);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(12), dest);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(16), bodyLength);
            return header;
        }

        private class Registration
        {
            public int Id;
            public string Name;
            public string ClientType;
            public Connection Connection;
        }

        private class Connection
        {
            public TcpClient Tcp;
            public Stream Stream;

            /// <summary>Writes one frame; a closed peer is left to its reader thread.</summary>
            public void Write(byte[] header, byte[] body)
            {
                try
                {
                    lock (this)
                    {
                        Stream.Write(header, 0, header.Length);
                        Stream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Console.WriteLine("Write failed: " + e.Message);
                }
            }
        }
    }
}
