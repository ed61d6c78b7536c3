/*
 * Checks the IrisClient wrapper end to end against a running router: registration through a
 * pluggable generator, id and name lookups, sending by name, send-and-wait, how each kind of
 * incoming frame reaches its own event, and re-registration after the router restarts. Each test
 * makes a Router in a using block, connects clients directly or through Connected, and disposes
 * them in finally, so a failed assertion still closes the links. Incoming frames arrive
 * asynchronously, so handlers collect into concurrent queues and the test polls them with
 * Wait.Until before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.ClientWrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class ClientWrapperTests
    {
        /// <summary>
        /// Counts generate calls atomically so the test can check that each AddRegistration builds
        /// exactly one IIrisClient; it still returns an ordinary IrisClientImpl, so registration
        /// behaves as it would without it.
        /// </summary>
        private class CountingGenerator : IRegistrationGenerator
        {
            public int Count;

            public IIrisClient generate(string name, string clientType, IIrisClientImplListener listener, GroupType groupType, string username, string password)
            {
                Interlocked.Increment(ref Count);
                return new IrisClientImpl(name, clientType, listener, groupType, username, password);
            }
        }

        /// <summary>
        /// Makes a GameServer client, fails the test unless Connect succeeds, then registers the
        /// names in the order given.
        /// </summary>
        private static IrisClient Connected(Router router, params string[] names)
        {
            IrisClient client = new IrisClient(router.Servers, IrisClientType.GameServer);
            Assert.True(client.Connect());
            foreach (string name in names) client.AddRegistration(name);
            return client;
        }

        [Fact]
        public void ConnectRegistrationsLookupsAndClose_WithACustomRegistrationGenerator()
        {
            using (Router router = new Router())
            {
                IrisClient client = new IrisClient(router.Servers, IrisClientType.GameServer);
                try
                {
                    CountingGenerator generator = new CountingGenerator();
                    // Installed before Connect and before any registration, so the count of 2
                    // below covers both names.
                    client.Generator = generator;
                    Assert.True(client.Connect());
                    Assert.Equal(ConnectionState.Connected, client.State);
                    client.AddRegistration("one");
                    client.AddRegistration("two", true);
                    Assert.Equal(2, generator.Count);
                    int twoId = client.GetRegistrationId("two");
                    Assert.NotEqual(client.GetRegistrationId("one"), twoId);
                    // Making a name that was never registered the default throws rather than being
                    // ignored.
                    Assert.ThrowsAny<Exception>(() => client.SetDefault("zzz"));

                    ConcurrentQueue<string> got = new ConcurrentQueue<string>();
                    client.OnMessageEvent += (name, m) => got.Enqueue(name + ":" + m.MessageType);
                    // With "one" as the default, the send below names no sender; the handler's
                    // first argument is the receiving registration, so the queue reads "two:Hi".
                    client.SetDefault("one");
                    client.SendMessage("two", new ClientWrapper.IrisMessage("Hi"));
                    Wait.Until(() => got.Count == 1);
                    Assert.Equal("two:Hi", got.Single());
                    Assert.Equal(twoId, client.LookupRegistrationIdForName("two"));
                    Assert.Equal("two", client.LookupNameForRegistrationId(twoId));

                    client.RemoveRegistration("two");
                    // After removal the name is unknown to the client and GetRegistrationId
                    // throws.
                    Assert.ThrowsAny<Exception>(() => client.GetRegistrationId("two"));
                    // Close reports success and leaves the state Disconnected; Dispose in finally
                    // then runs on an already closed client.
                    Assert.True(client.Close());
                    Assert.Equal(ConnectionState.Disconnected, client.State);
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        [Fact]
        public void SendAndWait_Events_Responses_Errors_ReachTheirHandlers()
        {
            using (Router router = new Router())
            {
                IrisClient alpha = Connected(router, "alpha");
                IrisClient beta = Connected(router, "beta");
                try
                {
                    // beta answers each request with generateResponse; the response keeps the
                    // request's MessageId and its type gains ".re", as the two asserts below
                    // check.
                    beta.OnMessageEvent += (name, m) => beta.SendMessage(m.generateResponse());
                    ClientWrapper.IrisMessage request = new ClientWrapper.IrisMessage("Ping");
                    ClientWrapper.IrisResponseMessage answer = alpha.SendMessageAndWait("beta", request, 10000);
                    Assert.Equal(request.MessageId, answer.MessageId);
                    Assert.Equal("Ping.re", answer.MessageType);

                    ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
                    // The four handlers are attached only after the Ping exchange, so that
                    // exchange adds nothing to seen.
                    alpha.OnResponseMessageEvent += (name, m) => seen.Enqueue("response:" + m.MessageType);
                    alpha.OnEventEvent += (name, e) => seen.Enqueue("event:" + e.ClientType);
                    alpha.OnErrorEvent += (name, e) => seen.Enqueue("error:" + e.Type);
                    alpha.OnMessageEvent += (name, m) => seen.Enqueue("message:" + m.MessageType);
                    // A response alpha never waited for, sent to alpha's id with "beta" as sender,
                    // is raised on OnResponseMessageEvent.
                    beta.SendMessage(alpha.GetRegistrationId("alpha"), new ClientWrapper.IrisMessage("Late").generateResponse(), "beta");
                    // No registration holds id 4242, so the frame comes back to alpha as an error
                    // of type DeliveryError.
                    alpha.SendMessage(4242, new ClientWrapper.IrisMessage("Lost"));
                    Wait.Until(() => seen.Count == 2);

                    // The publisher shares alpha's connection, so the router keeps the order.
                    RecordingClient publisher = new RecordingClient("pub").RegisterWith(alpha.Iris);
                    // Exactly one event is published between Subscribe and Unsubscribe; the second
                    // Publish comes after Unsubscribe and must not arrive.
                    alpha.Subscribe(IrisClientType.GameServer);
                    ClientWrapper.IrisEvent ev = new ClientWrapper.IrisEvent(null, "Score", "1", new JObject()) { ClientType = IrisClientType.GameServer };
                    publisher.Publish(ev.toBytes());
                    alpha.Unsubscribe(IrisClientType.GameServer);
                    publisher.Publish(ev.toBytes());
                    // Barrier follows the second event on the same connection, so once it is seen
                    // the second event would have arrived too; reaching a count of 4 with Barrier
                    // among them shows that event was not forwarded.
                    publisher.Send(alpha.GetRegistrationId("alpha"), new ClientWrapper.IrisMessage("Barrier").toBytes());
                    Wait.Until(() => seen.Count == 4);
                    // Both sides are sorted because the handlers may fire in a different order
                    // from the sends.
                    Assert.Equal(new[] { "response:Late.re", "error:DeliveryError", "event:GameServer", "message:Barrier" }.OrderBy(x => x), seen.OrderBy(x => x));
                }
                finally
                {
                    alpha.Dispose();
                    beta.Dispose();
                }
            }
        }

        [Fact]
        public void AfterAnUnexpectedDrop_EveryNameIsRegisteredAgain_AndReconnectedAndLogAreRaised()
        {
            using (Router router = new Router())
            {
                IrisClient client = Connected(router, "a", "b");
                client.ReconnectInterval = 500;
                try
                {
                    ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
                    int reconnected = 0;
                    client.OnLogEvent += (isError, text) => logs.Enqueue(isError + ":" + text);
                    client.OnReconnectedEvent += () => Interlocked.Increment(ref reconnected);

                    // Restarting the server cuts the link without Close, which the client logs as
                    // unexpected and answers by reconnecting.
                    router.Server.Stop();
                    router.Server.Start();
                    // Reconnection can take several attempts, hence the longer 30000 wait.
                    Wait.Until(() => reconnected == 1, 30000);

                    Assert.Equal(ConnectionState.Connected, client.State);
                    // The loss is logged with the error flag True, the success with False.
                    Assert.Contains("True:Iris connection lost unexpectedly. Attempting reconnection...", logs);
                    Assert.Contains("False:Iris reconnection successful.", logs);
                    ConcurrentQueue<string> got = new ConcurrentQueue<string>();
                    client.OnMessageEvent += (name, m) => got.Enqueue(name);
                    // "b" receiving a message sent from "a" shows that both names were registered
                    // again after the reconnection.
                    client.SendMessage("b", new ClientWrapper.IrisMessage("Hi"), "a");
                    Wait.Until(() => got.Contains("b"));

                    // Close while the next attempt waits out its delay ends the chain at once.
                    router.Server.Stop();
                    // Two "Attempting reconnection" lines mean the chain started by the second
                    // stop is under way; Close must end it and return within 1000 ms.
                    Wait.Until(() => logs.Count(l => l.Contains("Attempting reconnection")) == 2);
                    Stopwatch close = Stopwatch.StartNew();
                    Assert.True(client.Close());
                    Assert.InRange(close.ElapsedMilliseconds, 0, 1000);
                }
                finally
                {
                    client.Dispose();
                }
            }
        }
    }
}
