// Example: two IrisMessengers on one router. "pong" answers every request; "ping" sends one
// request to "pong" by name, waits for the answer and prints it.
// dotnet run --project example -- 127.0.0.1:1234
using System;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Wrapper;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServerData[] servers = { new ServerData(args.Length > 0 ? args[0] : "127.0.0.1:1234", false) };
            IrisMessenger pong = new IrisMessenger(servers, IrisClientType.GameServer);
            IrisMessenger ping = new IrisMessenger(servers, IrisClientType.GameChannel);
            try
            {
                // Connect returns false when no server accepts; because of the short-circuit, ping
                // is not tried once pong fails, and the finally block still disposes both before
                // exit code 1 is returned.
                if (!pong.Connect() || !ping.Connect())
                {
                    Console.Error.WriteLine("Could not connect to " + servers[0].Server);
                    return 1;
                }
                pong.AddRegistration("pong");
                // Every incoming message is answered with a response generated from it, so the
                // answer belongs to the request ping is waiting on; its text is the request's
                // "text" with "pong to " in front.
                pong.Message += (sender, e) =>
                {
                    IrisResponseMessage response = e.Message.GenerateResponse();
                    response.Put("text", "pong to " + e.Message.GetString("text"));
                    pong.SendMessage(response);
                };
                ping.AddRegistration("ping");

                IrisMessage request = new IrisMessage("Example.Ping");
                request.Put("text", "hello");
                // Addressed by the registered name "pong"; the call blocks until the response
                // comes back or the 10000 timeout passes.
                IrisResponseMessage answer = ping.SendMessageAndWait("pong", request, 10000);
                Console.WriteLine("Answer: " + answer.GetString("text") + " (" + answer.Result + ")");
            }
            finally
            {
                ping.Dispose();
                pong.Dispose();
            }
            return 0;
        }
    }
}
