/*
 * Drives IrisMessenger against a local Router through the Messenger test helper. The tests cover
 * status changes, waiting and reconnecting after the server restarts, moving to new servers or
 * credentials, registrations and lookups, and sending by name or id. They also cover request and
 * answer matching, error types, and subscriptions. A separate Core.Iris connection with a
 * RecordingClient plays a second client that publishes, resolves names or holds a name. Delivery
 * is asynchronous, so results are polled with Wait.Until. Where a test must show that something
 * was not delivered, an ordered barrier message stands in for waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Wrapper;
using Xunit;
using static Jalbevio.Iris.Client.Wrapper.IrisConnectionStatus;

namespace Jalbevio.Iris.Client.Tests
{
    public class MessengerTests
    {
        /// <summary>
        /// The handler is attached before anything is sent, so no message is missed. Received fills
        /// a concurrent queue that the test reads while the handler is still adding to it.
        /// </summary>
        private static ConcurrentQueue<IrisMessageEventArgs> Received(IrisMessenger m)
        {
            ConcurrentQueue<IrisMessageEventArgs> q = new ConcurrentQueue<IrisMessageEventArgs>();
            m.Message += (s, e) => q.Enqueue(e);
            return q;
        }

        [Fact]
        public void ConnectDisconnectClose_RaiseStatusChanges_AndAnAskedDisconnectStaysDisconnected()
        {
            using (Router router = new Router())
            using (Messenger m = new Messenger(router))
            {
                // With a 100 ms interval, the 800 ms sleep would span several reconnect attempts.
                // A status still Disconnected afterwards shows that a requested Disconnect does
                // not start reconnecting.
                m.M.ReconnectInterval = 100;
                m.M.Disconnect();
                Wait.Until(() => m.M.ConnectionStatus == Disconnected);
                Thread.Sleep(800);
                Assert.Equal(Disconnected, m.M.ConnectionStatus);

                Assert.True(m.M.Connect());
                Assert.True(m.M.Close());
                // The first Connecting and Connected come from the helper's own start-up. Close
                // goes straight from Connected to Closed without a Disconnected status in between.
                Assert.Equal(new[] { Connecting, Connected, Disconnected, Connecting, Connected, Closed }, m.Statuses.ToArray());
                // Closed is final: Connect after Close returns false.
                Assert.False(m.M.Connect());
            }
        }

        [Fact]
        public void AfterTheRouterDrops_ItWaitsReconnectsAndRestoresRegistrationsAndSubscriptions()
        {
            using (Router router = new Router())
            using (Messenger m = new Messenger(router, IrisClientType.Jukebox, "keeper"))
            {
                ConcurrentQueue<int> attempts = new ConcurrentQueue<int>();
                // ReconnectBehavior gets the interval and the attempt number and returns the wait
                // before that attempt. Returning 200 keeps retries quick, and the first attempt
                // number recorded must be 1.
                m.M.ReconnectBehavior = (interval, attempt) => { attempts.Enqueue(attempt); return 200; };
                ConcurrentQueue<IrisEventArgs> events = new ConcurrentQueue<IrisEventArgs>();
                m.M.Event += (s, e) => events.Enqueue(e);
                m.M.Subscribe(IrisClientType.GameServer);

                router.Server.Stop();
                router.Server.Start();
                // The test needs WaitingToReconnect to have been seen and Connected to be
                // restored, so a drop that was never noticed does not pass.
                Wait.Until(() => m.Statuses.Contains(WaitingToReconnect) && m.M.ConnectionStatus == Connected, 20000);
                Assert.Equal(1, attempts.First());

                Core.Iris iris = new Core.Iris(router.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    RecordingClient publisher = new RecordingClient("scores").RegisterWith(iris);
                    // Publishing repeats until an event arrives, because restoring the
                    // subscription may lag behind Connected. Name "keeper", and a DestinationId
                    // equal to keeper's current id, show that the registration came back too.
                    Wait.Until(() => { publisher.Publish(new IrisMessage("Tick").ToBytes()); return events.Count > 0; });
                    Assert.Equal("keeper", events.First().Name);
                    Assert.Equal(m.M.GetRegistrationId("keeper"), events.First().Event.DestinationId);
                }
                finally
                {
                    iris.Dispose();
                }

                // Close while the next attempt waits out its interval ends the wait at once.
                m.M.ReconnectBehavior = (interval, attempt) => 60000;
                router.Server.Stop();
                // Waiting for WaitingToReconnect makes Close land inside the 60000 wait rather
                // than during a connect attempt.
                Wait.Until(() => m.M.ConnectionStatus == WaitingToReconnect);
                Stopwatch close = Stopwatch.StartNew();
                Assert.True(m.M.Close());
                Assert.InRange(close.ElapsedMilliseconds, 0, 10000);
            }
        }

        [Fact]
        public void NewServersOrCredentials_AndReconnectAsync_Reconnect()
        {
            using (Router plain = new Router())
            using (Router guarded = new Router(r => { r.Username = "u"; r.Password = "p"; }))
            using (Messenger m = new Messenger(plain, IrisClientType.GameServer, "mover"))
            {
                // The credentials are set before Servers, so the move to the guarded router can
                // log in. That the probe on the guarded router resolves "mover" shows the
                // messenger reconnected there and registered again. ResolveName is repeated
                // because it answers null until the move finishes.
                m.M.Username = "u";
                m.M.Password = "p";
                m.M.Servers = guarded.Servers;
                Core.Iris iris = new Core.Iris(guarded.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    RecordingClient probe = new RecordingClient("probe", IrisClientType.GameServer, "u", "p").RegisterWith(iris);
                    ConcurrentQueue<int?> found = new ConcurrentQueue<int?>();
                    Wait.Until(() =>
                    {
                        iris.ResolveName(probe.Id, "mover", (n, id) => found.Enqueue(id));
                        Thread.Sleep(100);
                        return found.Any(id => id.HasValue);
                    }, 20000);
                }
                finally
                {
                    iris.Dispose();
                }

                Wait.Until(() => m.M.ConnectionStatus == Connected);
                // ReconnectAsync is detected by a rise in the number of Connected statuses, since
                // the status is Connected both before and after.
                int before = m.Statuses.Count(s => s == Connected);
                m.M.ReconnectAsync();
                Wait.Until(() => m.Statuses.Count(s => s == Connected) > before);
            }
        }

        [Fact]
        public void Registrations_BeforeAndAfterConnect_DefaultsIdsAndLookups()
        {
            using (Router router = new Router())
            using (Messenger other = new Messenger(router, IrisClientType.Jukebox, "other"))
            {
                // The messenger is built directly rather than through the helper, so a
                // registration can be added before Connect. That registration becomes the default
                // and gets an id once connected.
                IrisMessenger m = new IrisMessenger(router.Servers, IrisClientType.GameServer);
                try
                {
                    m.AddRegistration("first");
                    Assert.Equal("first", m.DefaultRegistration);
                    Assert.True(m.Connect());
                    int firstId = m.GetRegistrationId("first");
                    Assert.True(firstId > 0);

                    // Passing true makes the new registration the default. Removing it falls back
                    // to "first", and afterwards its name and any unknown default name throw.
                    m.AddRegistration("second", true);
                    Assert.Equal("second", m.DefaultRegistration);
                    Assert.NotEqual(firstId, m.GetRegistrationId("second"));
                    m.RemoveRegistration("second");
                    Assert.Equal("first", m.DefaultRegistration);
                    Assert.ThrowsAny<Exception>(() => m.GetRegistrationId("second"));
                    Assert.ThrowsAny<Exception>(() => m.DefaultRegistration = "nope");

                    ConcurrentQueue<IrisMessageEventArgs> got = Received(m);
                    other.M.SendMessage("first", new IrisMessage("Hello"));
                    Wait.Until(() => got.Count == 1);
                    // Lookups on the sending side map name to id and back; an id with no
                    // registration gives null.
                    Assert.Equal(firstId, other.M.LookupRegistrationIdForName("first"));
                    Assert.Equal("first", other.M.LookupNameForRegistrationId(firstId));
                    Assert.Null(other.M.LookupNameForRegistrationId(9999));
                }
                finally
                {
                    m.Dispose();
                }
            }
        }

        [Fact]
        public void SendMessage_ByIdNameOrOwnDestination_FromDefaultOrNamedRegistration_AndAnUnsolicitedResponse()
        {
            using (Router router = new Router())
            using (Messenger a = new Messenger(router, IrisClientType.GameServer, "a", "a2"))
            using (Messenger b = new Messenger(router, IrisClientType.Jukebox, "b"))
            {
                ConcurrentQueue<IrisMessageEventArgs> got = Received(b.M);
                ConcurrentQueue<IrisResponseMessageEventArgs> responses = new ConcurrentQueue<IrisResponseMessageEventArgs>();
                a.M.ResponseMessage += (s, e) => responses.Enqueue(e);
                // "a" is the default of a's two registrations. The overloads that name "a2" send
                // from "a2", and the others send from "a".
                int bId = b.M.GetRegistrationId("b");

                IrisMessage byName = new IrisMessage("ByName");
                a.M.SendMessage("b", byName);
                a.M.SendMessage(bId, new IrisMessage("ById"), "a2");
                // The destination can be set on the message itself instead of passed as an
                // argument.
                a.M.SendMessage(new IrisMessage("OwnName") { DestinationName = "b" });
                a.M.SendMessage(new IrisMessage("OwnId") { DestinationId = bId }, "a2");
                Wait.Until(() => got.Count == 4);

                // Each registration keeps its own order; "a" waits for the name to resolve.
                Assert.All(got, e => Assert.Equal("b", e.Name));
                // Messages are grouped by SourceId to check each registration's order separately,
                // since the two groups may interleave.
                Assert.Equal(new[] { "ByName", "OwnName" }, got.Where(e => e.Message.SourceId == a.M.GetRegistrationId("a")).Select(e => e.Message.MessageType));
                Assert.Equal(new[] { "ById", "OwnId" }, got.Where(e => e.Message.SourceId == a.M.GetRegistrationId("a2")).Select(e => e.Message.MessageType));

                // b answers outside SendMessageAndWait. The answer arrives on a's ResponseMessage
                // event, naming "a" as the sender of the original, with its id and a ".re" type.
                b.M.SendMessage(got.First(e => e.Message.MessageType == "ByName").Message.GenerateResponse());
                Wait.Until(() => responses.Count == 1);
                Assert.Equal("a", responses.Single().Name);
                Assert.Equal(byName.MessageId, responses.Single().Message.MessageId);
                Assert.Equal("ByName.re", responses.Single().Message.MessageType);
            }
        }

        [Fact]
        public void SendMessageAndWait_ReturnsTheAnswerMatchedByMessageId()
        {
            using (Router router = new Router())
            using (Messenger pong = new Messenger(router, IrisClientType.GameServer, "pong"))
            using (Messenger ping = new Messenger(router, IrisClientType.Jukebox, "ping"))
            {
                // The responder echoes the text and sets a non-success result. The waiter returns
                // that answer as it is rather than throwing.
                pong.M.Message += (s, e) =>
                {
                    IrisResponseMessage r = e.Message.GenerateResponse();
                    r.Put("echo", e.Message.GetString("text"));
                    r.Result = IrisResultCode.MissingArgument;
                    pong.M.SendMessage(r);
                };
                IrisMessage request = new IrisMessage("Ping");
                request.Put("text", "hello");

                IrisResponseMessage answer = ping.M.SendMessageAndWait("pong", request, 10000);

                Assert.Equal(request.MessageId, answer.MessageId);
                Assert.Equal("hello", answer.GetString("echo"));
                Assert.Equal(IrisResultCode.MissingArgument, answer.Result);
                // SourceId shows that the answer came from pong's registration.
                Assert.Equal(pong.M.GetRegistrationId("pong"), answer.SourceId);
            }
        }

        [Fact]
        public void SendMessageAndWait_NoAnswerTimesOut_UnknownNameThrowsIrisError_RefusedRegistrationThrows()
        {
            using (Router router = new Router(r => { r.Username = "u"; r.Password = "p"; }))
            using (Messenger m = new Messenger(router))
            {
                m.M.Username = "u";
                m.M.Password = "p";
                // The router requires credentials, so they are set first and Connected is awaited
                // before registering.
                Wait.Until(() => m.M.ConnectionStatus == Connected);
                m.M.AddRegistration("asker");
                m.M.AddRegistration("silent");

                // The message reaches m's own "silent" registration. No Message handler answers
                // it, so the 300 wait throws TimeoutException.
                Assert.Throws<TimeoutException>(() => m.M.SendMessageAndWait("silent", new IrisMessage("Q"), 300));
                // An unknown destination name throws IrisError of type NameError, and the error
                // carries the message that was sent.
                IrisError unknown = Assert.Throws<IrisError>(() => m.M.SendMessageAndWait("nobody", new IrisMessage("Q"), "asker", 10000));
                Assert.Equal(IrisErrorType.NameError, unknown.Type);
                Assert.Equal("Q", unknown.IrisMessage.MessageType);

                Core.Iris iris = new Core.Iris(router.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    new RecordingClient("taken", IrisClientType.GameServer, "u", "p").RegisterWith(iris);
                    // Another client already holds "taken", so the registration is refused with
                    // RegistrationError and the text "NameInUse".
                    IrisError inUse = Assert.Throws<IrisError>(() => m.M.AddRegistration("taken"));
                    Assert.Equal(IrisErrorType.RegistrationError, inUse.Type);
                    Assert.Equal("NameInUse", inUse.Message);
                }
                finally
                {
                    iris.Dispose();
                }
                using (Messenger anonymous = new Messenger(router))
                {
                    // This messenger has no credentials, so the router refuses its registration
                    // with "AuthenticationFailed".
                    IrisError refused = Assert.Throws<IrisError>(() => anonymous.M.AddRegistration("late"));
                    Assert.Equal("AuthenticationFailed", refused.Message);
                }
            }
        }

        [Fact]
        public void SubscribeAndUnsubscribe_ThroughTheMessenger()
        {
            using (Router router = new Router())
            {
                Core.Iris shared = null;
                IrisMessenger m = new IrisMessenger(router.Servers, IrisClientType.Jukebox);
                // The publisher shares the messenger's connection, so the router keeps the order.
                m.GenerateIris = (servers, listener) => shared = new Core.Iris(servers, listener);
                try
                {
                    Assert.True(m.Connect());
                    m.AddRegistration("listener");
                    ConcurrentQueue<IrisEventArgs> events = new ConcurrentQueue<IrisEventArgs>();
                    ConcurrentQueue<IrisMessageEventArgs> messages = Received(m);
                    m.Event += (s, e) => events.Enqueue(e);
                    RecordingClient publisher = new RecordingClient("scores").RegisterWith(shared);

                    m.Subscribe(IrisClientType.GameServer);
                    // The event's ClientType matches the subscription, so it is delivered.
                    publisher.Publish(new IrisEvent(null, "E1", "1", new Newtonsoft.Json.Linq.JObject()) { ClientType = IrisClientType.GameServer }.ToBytes());
                    Wait.Until(() => events.Count == 1);
                    Assert.Equal(IrisClientType.GameServer, events.Single().Event.ClientType);

                    m.Unsubscribe(IrisClientType.GameServer);
                    publisher.Publish(new IrisEvent(null, "E2", "2", new Newtonsoft.Json.Linq.JObject()).ToBytes());
                    // The barrier is sent after E2 on the same connection. Once the barrier
                    // arrives, E2 would already be in the queue if the unsubscribe had failed, so
                    // a single event proves it was not delivered.
                    publisher.Send(m.GetRegistrationId("listener"), new IrisMessage("Barrier").ToBytes());
                    Wait.Until(() => messages.Count == 1);
                    Assert.Single(events);
                }
                finally
                {
                    m.Dispose();
                }
            }
        }
    }
}
