/*
 * Drives Core.Iris directly, either against a Router that plays the whole server or against a
 * FakePeer where the test itself reads and writes each frame, so the exact frames and timing the
 * client produces can be checked. The cases cover fallback across servers, status reports,
 * registration and deregistration, sending by id and by name, the resolved-name cache, events and
 * subscriptions, heart beats and server pings, frame parsing, the send queue and a refused TLS
 * handshake. WithIris and ConnectToFake bring an Iris to a connected, registered state, and every
 * test disposes it in finally so sockets are closed even when an assertion fails. Status changes
 * are recorded as pairs: a connect that works gives (true, true), a Disconnect call (false, true),
 * and a link the client drops itself (false, false).
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Core.Impl;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class CoreTests
    {
        /// <summary>Runs the body with a connected Iris on the router, disposing it afterwards.</summary>
        private static void WithIris(Router router, Action<Core.Iris> body, IIrisStatusListener listener = null)
        {
            Core.Iris iris = new Core.Iris(router.Servers, listener);
            try
            {
                Assert.True(iris.Connect());
                body(iris);
            }
            finally
            {
                iris.Dispose();
            }
        }

        /// <summary>
        /// Binds port 0 to get a free loopback port and stops listening at once, so nothing is
        /// listening at the returned address and a connect there fails.
        /// </summary>
        private static string DeadAddress()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "127.0.0.1:" + port;
        }

        [Fact]
        public void Connect_TriesTheServersUntilOneAccepts_AndTellsTheListener()
        {
            using (Router router = new Router())
            {
                StatusRecorder status = new StatusRecorder();
                // The dead address comes first, so Connect can only succeed by moving on to the
                // router.
                Core.Iris iris = new Core.Iris(new[] { new ServerData(DeadAddress(), false), new ServerData(router.Address, false) }, status);
                try
                {
                    Assert.True(iris.Connect());
                    Assert.Equal(ConnectionState.Connected, iris.State);
                    Assert.Contains(Tuple.Create(true, true), status.Changes);
                    // Disconnecting first lets the two Connect overloads below start from a closed
                    // link.
                    iris.Disconnect();

                    // With a list holding only a dead server, Connect reports false; the
                    // address-and-flag overload then reaches the router.
                    Assert.False(iris.Connect(new[] { new ServerData(DeadAddress(), false) }));
                    Assert.True(iris.Connect(router.Address, false));
                    Assert.Equal(ConnectionState.Connected, iris.State);
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        [Fact]
        public void Disconnect_DeregistersClientsAndTellsAnExpectedDrop_ReconnectBringsTheLinkBack()
        {
            using (Router router = new Router())
            {
                StatusRecorder status = new StatusRecorder();
                WithIris(router, iris =>
                {
                    // Disconnect deregisters alice locally exactly once, and the drop is reported
                    // as expected rather than as a lost link.
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    iris.Disconnect();
                    Assert.Equal(1, alice.DeregisteredCount);
                    Assert.False(alice.IsRegistered);
                    Assert.Equal(ConnectionState.Disconnected, iris.State);
                    Assert.Contains(Tuple.Create(false, true), status.Changes);
                    Assert.DoesNotContain(Tuple.Create(false, false), status.Changes);

                    // Reconnect works after a deliberate Disconnect; the test then registers alice
                    // again itself.
                    Assert.True(iris.Reconnect());
                    Assert.Equal(ConnectionState.Connected, iris.State);
                    alice.RegisterWith(iris);
                    Assert.True(alice.IsRegistered);
                }, status);
            }
        }

        [Fact]
        public void Register_GivesTheServersId_NameInUseGivesRegistrationError_DeregisterGivesDeregistered()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    // The id comes from the router's answer and is above 0.
                    Assert.Equal(1, alice.RegisteredCount);
                    Assert.True(alice.Id > 0);

                    // A second client asking for a taken name gets exactly one RegistrationError
                    // whose description is the router's status text.
                    RecordingClient twin = new RecordingClient("alice").RegisterWith(iris);
                    Error refused = twin.Errors.Single();
                    Assert.Equal(IrisErrorType.RegistrationError, refused.Type);
                    Assert.Equal("NameInUse", refused.Description);
                    Assert.False(twin.IsRegistered);

                    // Both ways of deregistering, from the client and through Iris, end in one
                    // Deregistered callback each once the router answers, hence the waits; with
                    // both gone and the twin never registered, no clients are left.
                    alice.Deregister();
                    Wait.Until(() => alice.DeregisteredCount == 1);
                    Assert.False(alice.IsRegistered);
                    RecordingClient bob = new RecordingClient("bob").RegisterWith(iris);
                    iris.DeregisterClient(bob);
                    Wait.Until(() => bob.DeregisteredCount == 1);
                    Assert.Equal(0, iris.NumClients);
                });
            }
        }

        [Fact]
        public void TwoClientsOnTheRouter_RegisterAndDeliverById()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    RecordingClient bob = new RecordingClient("bob", IrisClientType.Jukebox).RegisterWith(iris);
                    Assert.NotEqual(alice.Id, bob.Id);

                    // Sending by id needs no lookup; the receiver sees alice's id as Source.
                    alice.Send(bob.Id, Wait.Bytes("hi bob"));

                    Wait.Until(() => bob.Messages.Count == 1);
                    Message m = bob.Messages.Single();
                    Assert.Equal("hi bob", Wait.Text(m.Body));
                    Assert.Equal(alice.Id, m.Source);
                    // Mapped through the router's client type map, which the default map lacks.
                    Assert.Equal(IrisClientType.GameServer, m.ClientType);
                });
            }
        }

        [Fact]
        public void SendByName_GoesOutInOrderOnceResolved_UnknownNameGivesNameErrorWithTheBody()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    RecordingClient bob = new RecordingClient("bob").RegisterWith(iris);

                    // Both sends are made before "bob" has been resolved, and they still arrive in
                    // the order sent.
                    alice.Send("bob", Wait.Bytes("one"));
                    alice.Send("bob", Wait.Bytes("two"));
                    Wait.Until(() => bob.Messages.Count == 2);
                    Assert.Equal(new[] { "one", "two" }, bob.Messages.Select(m => Wait.Text(m.Body)));

                    // For a name nobody holds, the error is a NameError whose Description is the
                    // name and whose Body is the body that was never delivered.
                    alice.Send("nobody", Wait.Bytes("lost"));
                    Wait.Until(() => alice.Errors.Count == 1);
                    Error error = alice.Errors.Single();
                    Assert.Equal(IrisErrorType.NameError, error.Type);
                    Assert.Equal("nobody", error.Description);
                    Assert.Equal("lost", Wait.Text(error.Body));
                });
            }
        }

        [Fact]
        public void UndeliverableId_IsSentAgainByItsCachedName_ElseGivesDeliveryError()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    RecordingClient bob = new RecordingClient("bob").RegisterWith(iris);
                    alice.Send("bob", Wait.Bytes("hello"));
                    Wait.Until(() => bob.Messages.Count == 1);
                    // The old id is kept; bob then deregisters and a new client takes the same
                    // name, getting a new id from the router.
                    int oldId = bob.Id;
                    bob.Deregister();
                    Wait.Until(() => !bob.IsRegistered);
                    RecordingClient newBob = new RecordingClient("bob").RegisterWith(iris);

                    // The old id leads nowhere now, so the frame comes back, and Iris sends it
                    // again under the name cached for that id, which now reaches newBob.
                    alice.Send(oldId, Wait.Bytes("again"));
                    Wait.Until(() => newBob.Messages.Count == 1);
                    Assert.Equal("again", Wait.Text(newBob.Messages.Single().Body));

                    // 4242 has no cached name, so there is nothing to retry and alice gets a
                    // DeliveryError; its returned frame is in error.Message, not in error.Body as
                    // with the name error in the previous test.
                    alice.Send(4242, Wait.Bytes("nowhere"));
                    Wait.Until(() => alice.Errors.Count == 1);
                    Error error = alice.Errors.Single();
                    Assert.Equal(IrisErrorType.DeliveryError, error.Type);
                    Assert.Equal("nowhere", Wait.Text(error.Message.Body));
                });
            }
        }

        [Fact]
        public void ResolveName_AnswersTheCallback_AndFillsTheCacheBothWays()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    RecordingClient bob = new RecordingClient("bob").RegisterWith(iris);
                    ConcurrentQueue<Tuple<string, int?>> answers = new ConcurrentQueue<Tuple<string, int?>>();
                    // Registering bob did not put him in the cache; only a lookup does.
                    Assert.Null(iris.GetClientIdForName("bob"));

                    // alice.Id is the asking client; each callback gets the name and the id, or
                    // null for a name the router does not know.
                    iris.ResolveName(alice.Id, "bob", (n, id) => answers.Enqueue(Tuple.Create(n, id)));
                    iris.ResolveName(alice.Id, "nobody", (n, id) => answers.Enqueue(Tuple.Create(n, id)));
                    Wait.Until(() => answers.Count == 2);
                    Assert.Contains(Tuple.Create("bob", (int?)bob.Id), answers);
                    Assert.Contains(Tuple.Create("nobody", (int?)null), answers);
                    // A found name is cached in both directions, an unknown one not at all.
                    Assert.Equal(bob.Id, iris.GetClientIdForName("bob"));
                    Assert.Equal("bob", iris.GetNameForClientId(bob.Id));
                    Assert.Null(iris.GetClientIdForName("nobody"));
                });
            }
        }

        [Fact]
        public void Events_ReachEverySubscriberOfThePublishersType_UntilUnsubscribed_AndSurviveReRegistration()
        {
            using (Router router = new Router())
            {
                WithIris(router, iris =>
                {
                    // All on one connection, so the router handles each step in order; a resolved
                    // name is the barrier after which every earlier event has been handled.
                    RecordingClient publisher = new RecordingClient("scores").RegisterWith(iris);
                    RecordingClient first = new RecordingClient("first", IrisClientType.Jukebox).RegisterWith(iris);
                    RecordingClient second = new RecordingClient("second", IrisClientType.Jukebox).RegisterWith(iris);
                    RecordingClient other = new RecordingClient("other", IrisClientType.Jukebox).RegisterWith(iris);
                    // first and second subscribe to the publisher's type; other subscribes to a
                    // different type and must see nothing.
                    first.Subscribe(IrisClientType.GameServer);
                    second.Subscribe(IrisClientType.GameServer);
                    other.Subscribe(IrisClientType.Selector);
                    // A lookup of a fresh unique name is answered only after the router has
                    // handled the frames sent before it; done is waited on for up to 10000 ms.
                    Action barrier = () =>
                    {
                        ManualResetEvent done = new ManualResetEvent(false);
                        iris.ResolveName(publisher.Id, "barrier-" + Guid.NewGuid(), (n, id) => done.Set());
                        Assert.True(done.WaitOne(10000));
                    };

                    publisher.Publish(Wait.Bytes("e1"));
                    barrier();
                    Assert.Equal("e1", Wait.Text(first.Events.Single().Body));
                    Assert.Equal(publisher.Id, second.Events.Single().Source);
                    Assert.Empty(other.Events);

                    // second drops its subscription; first is deregistered and registered again
                    // without a new Subscribe, so its second event shows the subscription was
                    // carried over to the new registration.
                    second.Unsubscribe(IrisClientType.GameServer);
                    first.Deregister();
                    Wait.Until(() => !first.IsRegistered);
                    first.RegisterWith(iris);
                    publisher.Publish(Wait.Bytes("e2"));
                    barrier();
                    Assert.Equal(2, first.Events.Count);
                    Assert.Single(second.Events);
                });
            }
        }

        [Fact]
        public void KeepAlive_HeartBeatAfterThePeriod_PingAnswered_LinkDroppedAfterThreeSilentPeriods()
        {
            using (FakePeer peer = new FakePeer())
            {
                StatusRecorder status = new StatusRecorder();
                // FakePeer lets the test answer each control frame or leave it unanswered; with
                // HeartBeatPeriod at 300 the first heart beat should come soon after the link goes
                // quiet.
                Core.Iris iris = new Core.Iris(peer.Address, false, status) { HeartBeatPeriod = 300 };
                try
                {
                    Assert.True(iris.Connect());
                    peer.Accept();
                    // The client's first frame after connecting is a ClientTypeMapRequest,
                    // answered here with a map holding only Unknown.
                    Assert.Equal("ClientTypeMapRequest", peer.ReadControl().GetField("Command"));
                    peer.WriteControl(0, "Command", "ClientTypeMapResponse", "Types", "Unknown=0");

                    Stopwatch silence = Stopwatch.StartNew();
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    // The window is wide so a slow machine does not fail the test; the lower bound
                    // shows the beat waits out the silence instead of going out at once.
                    Assert.InRange(silence.ElapsedMilliseconds, 200, 5000);
                    // Any answer starts the count again.
                    peer.WriteControl(0, "Command", "HeartBeat");
                    // A ServerPing must be answered with a ServerPingResponse that echoes its
                    // MessageId.
                    peer.WriteControl(0, "Command", "ServerPing", "MessageId", "ping-7");
                    RouterControlMessage pong = peer.ReadControl();
                    Assert.Equal("ServerPingResponse", pong.GetField("Command"));
                    Assert.Equal("ping-7", pong.GetField("MessageId"));

                    // Left unanswered: two more heart beats, then the link is dropped.
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    // After the third unanswered beat the client closes the socket itself.
                    Assert.True(peer.ClosedWithin(5000));
                    // A drop made by the client is reported as unexpected, (false, false).
                    Wait.Until(() => status.Changes.Contains(Tuple.Create(false, false)));
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        /// <summary>Connects an Iris to the fake peer, sends it a type map and registers one client as id 5.</summary>
        private static RecordingClient ConnectToFake(FakePeer peer, Core.Iris iris, string clientType = IrisClientType.GameServer)
        {
            Assert.True(iris.Connect());
            peer.Accept();
            Assert.Equal("ClientTypeMapRequest", peer.ReadControl().GetField("Command"));
            // The map gives "Custom" the number 42 and GameServer the number 3, so client types go
            // over the wire as numbers taken from this map.
            peer.WriteControl(0, "Command", "ClientTypeMapResponse", "Types", "Unknown=0,Custom=42," + IrisClientType.GameServer + "=3");
            RecordingClient client = new RecordingClient("c", clientType);
            iris.RegisterClient(client);
            peer.AnswerRegistration(5);
            Wait.Until(() => client.IsRegistered);
            return client;
        }

        /// <summary>Reads frames until one that is not a control message.</summary>
        private static Message ReadData(FakePeer peer)
        {
            Message m;
            do { m = peer.Read(); } while (m.isControl);
            return m;
        }

        [Fact]
        public void ServerConnection_ReadsFramesArrivingInPieces_UsesTheRoutersClientTypeMap_AndReturnsErrorsToTheSender()
        {
            using (FakePeer peer = new FakePeer())
            {
                Core.Iris iris = new Core.Iris(peer.Address, false);
                try
                {
                    // The client registers with type "Custom", so frames to and from it go through
                    // the 42 mapping.
                    RecordingClient client = ConnectToFake(peer, iris, "Custom");
                    byte[] frame = FakePeer.Frame(0, 42, 9, 5, Wait.Bytes("split body"));
                    // The frame is written in four pieces, split at offsets 7, 20 and 24 with
                    // pauses between, so the client must assemble one frame from several reads.
                    foreach (int[] piece in new[] { new[] { 0, 7 }, new[] { 7, 20 }, new[] { 20, 24 }, new[] { 24, frame.Length } })
                    {
                        peer.Write(frame.Skip(piece[0]).Take(piece[1] - piece[0]).ToArray());
                        Thread.Sleep(50);
                    }
                    byte[] unknownVersion = FakePeer.Frame(0, 0, 9, 5, Wait.Bytes("skipped"));
                    // With its first byte changed, this frame is skipped: only two messages reach
                    // the client, the split one and the empty one sent next.
                    unknownVersion[0] = 2;
                    peer.Write(unknownVersion);
                    peer.Write(FakePeer.Frame(0, 0, 9, 5, new byte[0]));

                    Wait.Until(() => client.Messages.Count == 2);
                    Message m = client.Messages.First();
                    Assert.Equal("split body", Wait.Text(m.Body));
                    Assert.Equal("Custom", m.ClientType);
                    Assert.Equal(9, m.Source);
                    // A frame with an empty body is delivered with an empty Body rather than
                    // dropped.
                    Assert.Empty(client.Messages.Last().Body);

                    // Going out, the client type is written as its mapped number, so the peer
                    // reads "42"; Source is the id the peer assigned at registration.
                    client.Send(9, Wait.Bytes("back"));
                    Message sent = ReadData(peer);
                    Assert.Equal("42", sent.ClientType);
                    Assert.Equal(5, sent.Source);
                    Assert.Equal(9, sent.Dest);
                    Assert.Equal("back", Wait.Text(sent.Body));

                    // A returned message names its sender as the destination.
                    byte[] refused = FakePeer.Frame(Message.FLG_ERROR, 0, 9, 5, Wait.Bytes("refused"));
                    refused[7] = 2;
                    // The error frame, with 9 as source and 5 as destination, is raised on the
                    // client with the returned body in error.Message.
                    peer.Write(refused);
                    Wait.Until(() => client.Errors.Count == 1);
                    Assert.Equal("refused", Wait.Text(client.Errors.Single().Message.Body));
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        [Fact]
        public void SendQueue_HoldsLaterMessagesBehindAnUnresolvedName_AndDropsAStuckOne()
        {
            using (FakePeer peer = new FakePeer())
            {
                Core.Iris iris = new Core.Iris(peer.Address, false);
                try
                {
                    RecordingClient client = ConnectToFake(peer, iris);
                    // Set low so that the sleep below is long enough for a message held behind an
                    // unanswered lookup to be given up.
                    client.StuckMessageTime = 1;

                    // The peer sees only the lookup for "ghost"; "second", although its id is
                    // known, waits behind "first" instead of overtaking it.
                    client.Send("ghost", Wait.Bytes("first"));
                    client.Send(7, Wait.Bytes("second"));
                    Assert.Equal("ghost", peer.ReadControl().GetField("Name"));
                    // Once the name resolves to 11, "first" goes out to 11 and "second" follows in
                    // order.
                    peer.WriteControl(5, "Command", "ResolveNames", "Name", "ghost", "ClientId", "11", "Status", "Success");
                    Message m = ReadData(peer);
                    Assert.Equal(11, m.Dest);
                    Assert.Equal("first", Wait.Text(m.Body));
                    Assert.Equal("second", Wait.Text(ReadData(peer).Body));

                    // "silent" is never answered, so "after" is held behind it.
                    client.Send("silent", Wait.Bytes("stuck"));
                    client.Send(7, Wait.Bytes("after"));
                    Assert.Equal("silent", peer.ReadControl().GetField("Name"));
                    Thread.Sleep(1300);
                    // After the sleep, "after" and then "last" come out in order, and "stuck" is
                    // never sent.
                    client.Send(8, Wait.Bytes("last"));
                    Assert.Equal("after", Wait.Text(ReadData(peer).Body));
                    Assert.Equal("last", Wait.Text(ReadData(peer).Body));
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        [Fact]
        public void ResolveName_UnansweredLookupIsSentAgainByTheRetryTimer()
        {
            using (FakePeer peer = new FakePeer())
            {
                Core.Iris iris = new Core.Iris(peer.Address, false);
                try
                {
                    ConnectToFake(peer, iris);
                    ConcurrentQueue<int?> answers = new ConcurrentQueue<int?>();
                    // The lookup is left unanswered, so the peer reads it a second time when the
                    // retry timer sends it again.
                    iris.ResolveName(5, "late", (n, id) => answers.Enqueue(id));
                    Assert.Equal("late", peer.ReadControl().GetField("Name"));

                    Stopwatch retry = Stopwatch.StartNew();
                    Message again = peer.Read();
                    // The retry comes between 2 and 8 seconds later and is sent for the same
                    // asking client, id 5.
                    Assert.InRange(retry.ElapsedMilliseconds, 2000, 8000);
                    Assert.Equal("late", new RouterControlMessage(again.Body).GetField("Name"));
                    Assert.Equal(5, again.Source);

                    // One answer gives one callback with the id, even though the lookup went out
                    // twice.
                    peer.WriteControl(5, "Command", "ResolveNames", "Name", "late", "ClientId", "12", "Status", "Success");
                    Wait.Until(() => answers.Count == 1);
                    Assert.Equal(12, answers.Single());
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        [Fact]
        public void ResolvedNameCache_SoftRemovalIsSeenFromBothSides_HardRemovalDropsBoth()
        {
            ResolvedNameCache cache = new ResolvedNameCache();
            // RemoveMapping with false returns the partner and hides the pair from both sides:
            // removing "a" returns 1, after which Get("a") and Get(1) are both null.
            cache.AddMapping("a", 1);
            cache.AddMapping("b", 2);

            Assert.Equal(1, cache.RemoveMapping("a", false));
            Assert.Null(cache.Get("a"));
            Assert.Null(cache.Get(1));
            Assert.Equal("b", cache.RemoveMapping(2, false));
            Assert.Null(cache.Get("b"));
            Assert.Null(cache.Get(2));

            // A mapping added again is seen both ways; hard removal by name returns 3 and takes
            // the id side too, so removing 3 afterwards returns null, as does an unknown name.
            cache.AddMapping("a", 3);
            Assert.Equal(3, cache.Get("a"));
            Assert.Equal("a", cache.Get(3));
            Assert.Equal(3, cache.RemoveMapping("a"));
            Assert.Null(cache.RemoveMapping(3));
            Assert.Null(cache.RemoveMapping("unknown"));

            // Each name and each id has at most one partner: remapping "c" to 5 drops 4, and
            // mapping "d" to 5 then drops "c".
            cache.AddMapping("c", 4);
            cache.AddMapping("c", 5);
            Assert.Null(cache.Get(4));
            cache.AddMapping("d", 5);
            Assert.Null(cache.Get("c"));
            Assert.Equal("d", cache.Get(5));
        }

        [Fact]
        public void SecureConnect_RefusesAnUntrustedCertificate()
        {
            string pfx = Path.Combine(Path.GetTempPath(), "iris-" + Guid.NewGuid() + ".pfx");
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "pw"));
                }
            }
            // The router now speaks TLS with that certificate.
            using (Router router = new Router(r => { r.CertificateFile = pfx; r.CertificatePassword = "pw"; }))
            {
                StatusRecorder status = new StatusRecorder();
                Core.Iris iris = new Core.Iris(router.Address, true, status);
                try
                {
                    // The certificate is not trusted, so the secure connect fails and no
                    // successful connect is reported.
                    Assert.False(iris.Connect());
                    Assert.NotEqual(ConnectionState.Connected, iris.State);
                    Assert.DoesNotContain(Tuple.Create(true, true), status.Changes);
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }
    }
}
