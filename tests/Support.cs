/*
 * Test helpers shared by the client tests. Router and Messenger provide real in-process
 * connections, and RecordingClient turns an event-based client into queues and counters the tests
 * can inspect. FakePeer speaks the raw frame format directly, so a test can check what a client
 * writes and how it reacts to scripted answers. Wait.Until is the one synchronisation tool:
 * everything else records asynchronously, and tests poll until the expected entry appears or a
 * TimeoutException fails them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IrisServer;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Core.Impl;
using Jalbevio.Iris.Client.Wrapper;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    /// <summary>
    /// Starts the stand-in router in-process on 127.0.0.1 and a free port; Dispose stops it.
    /// </summary>
    public sealed class Router : IDisposable
    {
        public readonly IrisRouter Server;

        /// <summary>
        /// The setup callback runs before Start, so anything it configures is in place before the
        /// first client can connect.
        /// </summary>
        public Router(Action<IrisRouter> setup = null)
        {
            Server = new IrisRouter(0);
            if (setup != null) setup(Server);
            Server.Start();
        }

        /// <summary>
        /// Built from Server.Port on each call rather than from the 0 given to the constructor, so
        /// it reflects the port the started server reports.
        /// </summary>
        public string Address { get { return "127.0.0.1:" + Server.Port; } }
        /// <summary>
        /// Returns a new one-element array on every call, so each caller gets its own.
        /// </summary>
        public ServerData[] Servers { get { return new[] { new ServerData(Address, false) }; } }
        public void Dispose() { Server.Stop(); }
    }

    /// <summary>Records what an IIrisStatusListener hears.</summary>
    public class StatusRecorder : IIrisStatusListener
    {
        /// <summary>
        /// Each entry pairs isConnected with isExpected, in that order.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<bool, bool>> Changes = new ConcurrentQueue<Tuple<bool, bool>>();
        public void OnConnectionStatusChange(bool isConnected, bool isExpected) { Changes.Enqueue(Tuple.Create(isConnected, isExpected)); }
    }

    /// <summary>An IrisClientEventImpl with everything it raises recorded.</summary>
    public class RecordingClient : IrisClientEventImpl
    {
        public readonly ConcurrentQueue<Message> Messages = new ConcurrentQueue<Message>();
        public readonly ConcurrentQueue<Message> Events = new ConcurrentQueue<Message>();
        public readonly ConcurrentQueue<Error> Errors = new ConcurrentQueue<Error>();
        /// <summary>
        /// Incremented with Interlocked from event threads; the tests read the fields directly
        /// while polling.
        /// </summary>
        public int RegisteredCount, DeregisteredCount;

        public RecordingClient(string name, string type = IrisClientType.GameServer, string username = "", string password = "")
            : base(name, type, username, password)
        {
            Message += (s, e) => Messages.Enqueue(e.Message);
            Event += (s, e) => Events.Enqueue(e.Message);
            Error += (s, e) => Errors.Enqueue(e.Error);
            Registered += (s, e) => Interlocked.Increment(ref RegisteredCount);
            Deregistered += (s, e) => Interlocked.Increment(ref DeregisteredCount);
        }

        /// <summary>Registers with iris and waits for the answer.</summary>
        public RecordingClient RegisterWith(IIris iris)
        {
            // Errors count too, so a failed registration ends the wait instead of timing out, and
            // the snapshot makes a later call wait for a new answer rather than an earlier one.
            // Returning this lets construction and registration chain.
            int before = RegisteredCount + Errors.Count;
            iris.RegisterClient(this);
            Wait.Until(() => RegisteredCount + Errors.Count > before);
            return this;
        }
    }

    /// <summary>
    /// A scripted router for the wire-level cases the stand-in router cannot show: it accepts one
    /// connection and reads and writes raw frames.
    /// </summary>
    public sealed class FakePeer : IDisposable
    {
        /// <summary>
        /// Port 0 on loopback; Address reads the actual port back from LocalEndpoint after the
        /// listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private NetworkStream _stream;

        public FakePeer() { _listener.Start(); }

        public string Address { get { return "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Accept()
        {
            var accept = _listener.AcceptTcpClientAsync();
            // Gives up after 10 s with a TimeoutException, so a client that never connects fails
            // the test instead of hanging it.
            if (!accept.Wait(10000)) throw new TimeoutException("No connection");
            _client = accept.Result;
            _stream = _client.GetStream();
            // The same 10 s limit applies to each read, so Read fails instead of blocking forever.
            _stream.ReadTimeout = 10000;
        }

        /// <summary>Reads one frame: header fields into a Message (client type as its wire number).</summary>
        public Message Read()
        {
            // Uses the header layout Frame writes: client type in byte 1, two shorts at bytes 4
            // and 6, the source and destination fields at 8 and 12, and the body length at 16, all
            // big-endian. Byte 2 is passed through as read, and the body is read once its length
            // is known.
            byte[] h = ReadBytes(20);
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(h, 16));
            return new Message(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(h, 12)), IPAddress.NetworkToHostOrder(BitConverter.ToInt32(h, 8)),
                               h[1].ToString(), h[2], IPAddress.NetworkToHostOrder(BitConverter.ToInt16(h, 4)),
                               IPAddress.NetworkToHostOrder(BitConverter.ToInt16(h, 6)), ReadBytes(length));
        }

        public RouterControlMessage ReadControl() { return new RouterControlMessage(Read().Body); }

        private byte[] ReadBytes(int n)
        {
            byte[] b = new byte[n];
            // ReadExactly keeps reading until n bytes have arrived, so a frame split across TCP
            // segments is still read whole.
            _stream.ReadExactly(b, 0, n);
            return b;
        }

        public void Write(byte[] bytes) { _stream.Write(bytes, 0, bytes.Length); }

        public void WriteControl(int dest, params string[] keyValues)
        {
            var fields = new Dictionary<string, string>();
            // Arguments are key, value pairs: an odd count throws on the missing value, and a
            // repeated key throws from Dictionary.Add.
            for (int i = 0; i < keyValues.Length; i += 2) fields.Add(keyValues[i], keyValues[i + 1]);
            // Control frames go out with client type 0 and source 0, addressed to dest.
            Write(Frame(Message.FLG_CTRL, 0, 0, dest, new RouterControlMessage(fields).asBytes()));
        }

        /// <summary>Answers the next RegisterClient request with the given id.</summary>
        public void AnswerRegistration(int id)
        {
            RouterControlMessage request = ReadControl();
            Assert.Equal("RegisterClient", request.GetField("Command"));
            // Echoes the request's ClientName, ClientType and Message.Id so the client can match
            // the answer to its request, and addresses the frame to the new id.
            byte[] body = new RegisterClientResponseMessage(id, "Success", request.GetField("ClientName"), request.GetField("ClientType"),
                                                            GroupType.Single, request.GetField("Message.Id")).asBytes();
            Write(Frame(Message.FLG_CTRL, 0, 0, id, body));
        }

        /// <summary>True when the client closed the link within the time.</summary>
        public bool ClosedWithin(int milliseconds)
        {
            // Read returns 0 only once the client has closed its end, which yields true, while a
            // read that times out throws IOException and yields false. Any data that arrives in
            // the meantime is discarded.
            _stream.ReadTimeout = milliseconds;
            try { while (_stream.Read(new byte[256], 0, 256) > 0) { } return true; }
            catch (System.IO.IOException) { return false; }
        }

        /// <summary>
        /// Byte 0 is set to 1 and bytes 2-3 and 6-7 stay zero; flags, source, destination and body
        /// length are written in network byte order ahead of the body. For example, a 5-byte body
        /// gives a 25-byte frame with 5 in bytes 16-19.
        /// </summary>
        public static byte[] Frame(short flags, byte clientType, int source, int dest, byte[] body)
        {
            byte[] f = new byte[20 + body.Length];
            f[0] = 1;
            f[1] = clientType;
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(flags)).CopyTo(f, 4);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(source)).CopyTo(f, 8);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dest)).CopyTo(f, 12);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).CopyTo(f, 16);
            body.CopyTo(f, 20);
            return f;
        }

        public void Dispose()
        {
            // _client is null when Accept never ran.
            if (_client != null) _client.Close();
            _listener.Stop();
        }
    }

    /// <summary>An IrisMessenger with its status changes recorded.</summary>
    public sealed class Messenger : IDisposable
    {
        public readonly IrisMessenger M;
        public readonly ConcurrentQueue<IrisConnectionStatus> Statuses = new ConcurrentQueue<IrisConnectionStatus>();

        public Messenger(Router router, string clientType = IrisClientType.GameServer, params string[] registrations)
        {
            M = new IrisMessenger(router.Servers, clientType);
            // Hooked before Connect so that the statuses raised while connecting are recorded too.
            M.ConnectionStatusChanged += (s, e) => Statuses.Enqueue(e.Status);
            Assert.True(M.Connect());
            // Registrations are added only after Connect has succeeded.
            foreach (string name in registrations) M.AddRegistration(name);
        }

        public void Dispose() { M.Dispose(); }
    }

    public static class Wait
    {
        /// <summary>Polls the condition for up to the given time and fails when it stays false.</summary>
        public static void Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is tried before any sleep, so a condition that is already true returns
            // at once; otherwise it is retried every 20 ms, about 500 tries for the default 10000
            // ms.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Condition not met in " + milliseconds + " ms");
                Thread.Sleep(20);
            }
        }

        public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }
        public static string Text(byte[] b) { return Encoding.UTF8.GetString(b); }
    }
}
