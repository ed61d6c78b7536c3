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
                SimpleRoutingIrisService service = new SimpleRoutingIrisService { IrisMessenger = sub.M };
                ConcurrentQueue<IrisEvent> routed = new ConcurrentQueue<IrisEvent>();
                ConcurrentQueue<IrisEventArgs> raised = new ConcurrentQueue<IrisEventArgs>();
                service.SubscribeToEvent(IrisClientType.GameServer, e => routed.Enqueue(e));
                sub.M.Event += (s, e) => raised.Enqueue(e);
                sub.M.Subscribe(IrisClientType.GameServer);

                Core.Iris iris = new Core.Iris(router.Servers);
                try
                {
                    Assert.True(iris.Connect());
                    RecordingClient publisher = new RecordingClient("scores").RegisterWith(iris);
                    IrisEvent ev = new IrisEvent(null, "Score.Changed", Guid.NewGuid().ToString(), new JObject()) { ClientType = IrisClientType.GameServer };
                    ev.Put("score", 3);
                    // The subscription has no answer, so publish until it has taken effect.
                    Wait.Until(() => { publisher.Publish(ev.ToBytes()); return routed.Count > 0; });

                    IrisEventArgs first = raised.First();
                    Assert.Equal("listener", first.Name);
                    Assert.Equal(IrisClientType.GameServer, first.Event.ClientType);
                    Assert.Equal(3, first.Event.GetInt("score"));
                    Assert.Equal(publisher.Id, first.Event.SourceId);
                    Assert.Equal("Score.Changed", routed.First().MessageType);
                }
                finally
                {
                    iris.Dispose();
                    service.Dispose();
                }
            }
        }
    }
}
