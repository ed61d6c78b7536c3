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
    }
}
