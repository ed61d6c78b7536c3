using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using IrisServer;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Core.Impl;

namespace Jalbevio.Iris.Client.Tests
{
    /// <summary>
    /// Starts the stand-in router in-process on 127.0.0.1 and a free port; Dispose stops it.
    /// </summary>
    public sealed class Router : IDisposable
    {
        public readonly IrisRouter Server;

        public Router(Action<IrisRouter> setup = null)
        {
            Server = new IrisRouter(0);
            if (setup != null) setup(Server);
            Server.Start();
        }

        public string Address { get { return "127.0.0.1:" + Server.Port; } }
        public ServerData[] Servers { get { return new[] { new ServerData(Address, false) }; } }
        public void Dispose() { Server.Stop(); }
    }

    /// <summary>Records what an IIrisStatusListener hears.</summary>
    public class StatusRecorder : IIrisStatusListener
    {
        public readonly ConcurrentQueue<Tuple<bool, bool>> Changes = new ConcurrentQueue<Tuple<bool, bool>>();
        public void OnConnectionStatusChange(bool isConnected, bool isExpected) { Changes.Enqueue(Tuple.Create(isConnected, isExpected)); }
    }

    /// <summary>An IrisClientEventImpl with everything it raises recorded.</summary>
    public class RecordingClient : IrisClientEventImpl
    {
        public readonly ConcurrentQueue<Message> Messages = new ConcurrentQueue<Message>();
        public readonly ConcurrentQueue<Message> Events = new ConcurrentQueue<Message>();
        public readonly ConcurrentQueue<Error> Errors = new ConcurrentQueue<Error>();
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
            int before = RegisteredCount + Errors.Count;
            iris.RegisterClient(this);
            Wait.Until(() => RegisteredCount + Errors.Count > before);
            return this;
        }
    }

    public static class Wait
    {
        /// <summary>Polls the condition for up to the given time and fails when it stays false.</summary>
        public static void Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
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
