using System;
using System.Diagnostics;
using System.Linq;
using Jalbevio.Iris.Client.Core;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class CoreTests
    {
        [Fact]
        public void TwoClientsOnTheRouter_RegisterAndDeliverById()
        {
            using (Router router = new Router())
            {
                Core.Iris iris = new Core.Iris(router.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    RecordingClient alice = new RecordingClient("alice").RegisterWith(iris);
                    RecordingClient bob = new RecordingClient("bob", IrisClientType.Jukebox).RegisterWith(iris);
                    Assert.True(alice.IsRegistered && bob.IsRegistered);
                    Assert.NotEqual(alice.Id, bob.Id);

                    alice.Send(bob.Id, Wait.Bytes("hi bob"));

                    Wait.Until(() => bob.Messages.Count == 1);
                    Message m = bob.Messages.Single();
                    Assert.Equal("hi bob", Wait.Text(m.Body));
                    Assert.Equal(alice.Id, m.Source);
                    // Mapped through the router's client type map, which the default map lacks.
                    Assert.Equal(IrisClientType.GameServer, m.ClientType);
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }

        [Fact]
        public void KeepAlive_HeartBeatAfterThePeriod_PingAnswered_LinkDroppedAfterThreeSilentPeriods()
        {
            using (FakePeer peer = new FakePeer())
            {
                StatusRecorder status = new StatusRecorder();
                Core.Iris iris = new Core.Iris(peer.Address, false, status) { HeartBeatPeriod = 300 };
                try
                {
                    Assert.True(iris.Connect());
                    peer.Accept();
                    Assert.Equal("ClientTypeMapRequest", peer.ReadControl().GetField("Command"));
                    peer.WriteControl(0, "Command", "ClientTypeMapResponse", "Types", "Unknown=0");

                    Stopwatch silence = Stopwatch.StartNew();
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    Assert.InRange(silence.ElapsedMilliseconds, 200, 5000);
                    // Any answer starts the count again.
                    peer.WriteControl(0, "Command", "HeartBeat");
                    peer.WriteControl(0, "Command", "ServerPing", "MessageId", "ping-7");
                    RouterControlMessage pong = peer.ReadControl();
                    Assert.Equal("ServerPingResponse", pong.GetField("Command"));
                    Assert.Equal("ping-7", pong.GetField("MessageId"));

                    // Left unanswered: two more heart beats, then the link is dropped.
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    Assert.Equal("HeartBeat", peer.ReadControl().GetField("Command"));
                    Assert.True(peer.ClosedWithin(5000));
                    Wait.Until(() => status.Changes.Contains(Tuple.Create(false, false)));
                }
                finally
                {
                    iris.Dispose();
                }
            }
        }
    }
}
