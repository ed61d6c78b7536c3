using System.Linq;
using System.Threading;
using Jalbevio.Iris.Client.Wrapper;
using Xunit;
using static Jalbevio.Iris.Client.Wrapper.IrisConnectionStatus;

namespace Jalbevio.Iris.Client.Tests
{
    public class MessengerTests
    {
        [Fact]
        public void ConnectDisconnectClose_RaiseStatusChanges_AndAnAskedDisconnectStaysDisconnected()
        {
            using (Router router = new Router())
            using (Messenger m = new Messenger(router))
            {
                m.M.ReconnectInterval = 100;
                m.M.Disconnect();
                Wait.Until(() => m.M.ConnectionStatus == Disconnected);
                Thread.Sleep(800);
                Assert.Equal(Disconnected, m.M.ConnectionStatus);

                Assert.True(m.M.Connect());
                Assert.True(m.M.Close());
                Assert.Equal(new[] { Connecting, Connected, Disconnected, Connecting, Connected, Closed }, m.Statuses.ToArray());
                Assert.False(m.M.Connect());
            }
        }
    }
}
