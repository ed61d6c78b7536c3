/*
 * Checks SimpleRoutingIrisService end to end against a Router and real IrisMessenger connections.
 * Events, messages and responses sent through the router must reach the handlers subscribed by
 * type, and unsubscribing must stop delivery. The service must also report status changes and
 * refuse to send without a connected messenger. Delivery happens on other threads, so every test
 * either polls with Wait.Until or blocks on SendMessageAndWait, and results are gathered in
 * concurrent queues.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Service;
using Jalbevio.Iris.Client.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void PublishedEvent_WithItsClientType_ReachesTheSubscribedMessengerAndServiceHandler()
        {
            using (Router router = new Router())
            using (Messenger sub = new Messenger(router, IrisClientType.Jukebox, "listener"))
            {
                // The service is given a messenger that is already connected, so its handlers see
                // traffic addressed to the "listener" registration that the Messenger helper made.
                SimpleRoutingIrisService service = new SimpleRoutingIrisService { IrisMessenger = sub.M };
                ConcurrentQueue<IrisEvent> routed = new ConcurrentQueue<IrisEvent>();
                ConcurrentQueue<IrisEventArgs> raised = new ConcurrentQueue<IrisEventArgs>();
                // Two views of the same delivery are recorded, the service's per-client-type
                // handler and the messenger's raw Event, so the asserts can check that both carry
                // the event.
                service.SubscribeToEvent(IrisClientType.GameServer, e => routed.Enqueue(e));
                sub.M.Event += (s, e) => raised.Enqueue(e);
                // The messenger subscribes only after both handlers are attached, so no forwarded
                // event can arrive before they are in place.
                sub.M.Subscribe(IrisClientType.GameServer);

                // The publisher uses the lower-level Core.Iris client on its own connection, so
                // the event has to cross the router to reach the listener.
                Core.Iris iris = new Core.Iris(router.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    RecordingClient publisher = new RecordingClient("scores").RegisterWith(iris);
                    // The test relies on ClientType matching the subscribed GameServer type for
                    // the event to reach this listener.
                    IrisEvent ev = new IrisEvent(null, "Score.Changed", Guid.NewGuid().ToString(), new JObject()) { ClientType = IrisClientType.GameServer };
                    ev.Put("score", 3);
                    // The subscription has no answer, so publish until it has taken effect.
                    Wait.Until(() => { publisher.Publish(ev.ToBytes()); return routed.Count > 0; });

                    // The event may have been published several times before the subscription took
                    // effect, so only the first delivery in each queue is checked.
                    IrisEventArgs first = raised.First();
                    Assert.Equal("listener", first.Name);
                    Assert.Equal(IrisClientType.GameServer, first.Event.ClientType);
                    Assert.Equal(3, first.Event.GetInt("score"));
                    // SourceId is expected to be the id the publisher received when it registered,
                    // not anything set when the event was built.
                    Assert.Equal(publisher.Id, first.Event.SourceId);
                    Assert.Equal("Score.Changed", routed.First().MessageType);
                }
                finally
                {
                    // Disposal sits in finally so the second connection and the service close even
                    // when an assertion fails; the using block then disposes the messenger again.
                    iris.Dispose();
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void MessagesAndResponses_AreRoutedByTypeToTheSubscribedHandlers()
        {
            using (Router router = new Router())
            using (Messenger serverSide = new Messenger(router, IrisClientType.GameServer, "svc"))
            using (Messenger client = new Messenger(router, IrisClientType.Jukebox, "cli"))
            {
                SimpleRoutingIrisService service = new SimpleRoutingIrisService { IrisMessenger = serverSide.M };
                ConcurrentQueue<IrisResponseMessage> lookups = new ConcurrentQueue<IrisResponseMessage>();
                // The handler builds its reply with GenerateResponse and sends it through the
                // service with no target name, and the reply still reaches the client that asked.
                service.SubscribeToMessage("Order.Create", m =>
                {
                    IrisResponseMessage r = m.GenerateResponse();
                    r.Put("order", 17);
                    service.SendMessage(r);
                });
                // Response handlers are keyed by the request's type, while the response itself
                // arrives with .re appended, as the assert on Order.Lookup.re shows.
                service.SubscribeToResponse("Order.Lookup", r => lookups.Enqueue(r));
                // The client answers every message with an empty response, which is what sends the
                // Order.Lookup reply back to the service.
                client.M.Message += (s, e) => client.M.SendMessage(e.Message.GenerateResponse());

                // Blocks for up to 10000 ms for the svc handler's reply; the value 17 shows that
                // the handler produced it.
                IrisResponseMessage created = client.M.SendMessageAndWait("svc", new IrisMessage("Order.Create"), 10000);
                Assert.Equal(17, created.GetInt("order"));
                service.SendMessage("cli", new IrisMessage("Order.Lookup"));
                Wait.Until(() => lookups.Count == 1);
                Assert.Equal("Order.Lookup.re", lookups.Single().MessageType);
                // Disposing the service also closes the messenger it was given, so the using block
                // later disposes an already closed messenger.
                service.Dispose();
                Assert.Equal(IrisConnectionStatus.Closed, serverSide.M.ConnectionStatus);
            }
        }

        [Fact]
        public void UnsubscribeForms_StatusChanged_AndSendingWithoutAConnectedMessengerThrows()
        {
            using (Router router = new Router())
            using (Messenger client = new Messenger(router, IrisClientType.Jukebox, "cli"))
            {
                // Created with no messenger so that the first send can be checked against the
                // missing-connection rule.
                SimpleRoutingIrisService service = new SimpleRoutingIrisService();
                ConcurrentQueue<IrisConnectionStatus> statuses = new ConcurrentQueue<IrisConnectionStatus>();
                service.StatusChanged += (s, e) => statuses.Enqueue(e.Status);
                Assert.Throws<InvalidOperationException>(() => service.SendMessage("cli", new IrisMessage("T")));

                IrisMessenger messenger = new IrisMessenger(router.Servers, IrisClientType.GameServer);
                service.IrisMessenger = messenger;
                // A messenger that is assigned but not yet connected is refused as well, here
                // through the blocking send.
                Assert.Throws<InvalidOperationException>(() => service.SendMessageAndWait("cli", new IrisMessage("T"), 100));
                Assert.True(messenger.Connect());
                messenger.AddRegistration("svc");

                ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
                IrisMessageHandler a = m => seen.Enqueue("a:" + m.MessageType);
                // Z is sent last and acts as a barrier: once "barrier" is seen, the earlier
                // messages have been handled, and the exact array shows they ran in send order
                // with nothing else delivered.
                IrisMessageHandler barrier = m => seen.Enqueue("barrier");
                IrisResponseMessageHandler r = m => seen.Enqueue("r:" + m.MessageType);
                service.SubscribeToMessage("A", a);
                service.SubscribeToMessage("B", a);
                service.SubscribeToMessage("Z", barrier);
                service.SubscribeToResponse("A", r);
                Action<string[]> sendAndExpect = (expected) =>
                {
                    // Clears the previous round so each assert sees only one round.
                    while (seen.TryDequeue(out string ignored)) { }
                    client.M.SendMessage("svc", new IrisMessage("A"));
                    client.M.SendMessage("svc", new IrisMessage("B"));
                    // A response to an A request is routed to the response handler registered
                    // under A, not to the A message handler.
                    client.M.SendMessage("svc", new IrisMessage("A").GenerateResponse());
                    client.M.SendMessage("svc", new IrisMessage("Z"));
                    Wait.Until(() => seen.Contains("barrier"));
                    Assert.Equal(expected, seen.ToArray());
                };

                sendAndExpect(new[] { "a:A", "a:B", "r:A.re", "barrier" });
                // Removes only the pairing of A with a; a stays subscribed for B.
                service.UnsubscribeFromMessage("A", a);
                sendAndExpect(new[] { "a:B", "r:A.re", "barrier" });
                // Removes every subscription that uses either delegate, leaving only the barrier;
                // a message with no handler leaves no trace in seen.
                service.UnsubscribeAll(new Delegate[] { a, r });
                sendAndExpect(new[] { "barrier" });

                service.IrisMessenger = null;
                // Detaching the messenger reports Disconnected, and Connecting and Connected came
                // from Connect after assignment, which is why StatusChanged was hooked before any
                // messenger existed.
                Assert.Equal(new[] { IrisConnectionStatus.Connecting, IrisConnectionStatus.Connected, IrisConnectionStatus.Disconnected }, statuses.ToArray());
                messenger.Dispose();
            }
        }
    }
}
