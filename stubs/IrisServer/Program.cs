// Stand-in for the Iris router: the console start of IrisRouter.
// dotnet run --project stubs/IrisServer -- [--port N] [--user U --password P]
//     [--cert file.pfx [--cert-password X]] [--ping SECONDS]
using System;
using System.Threading;

namespace IrisServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IrisRouter router = new IrisRouter(1234);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": router.Port = int.Parse(args[i + 1]); break;
                    case "--user": router.Username = args[i + 1]; break;
                    case "--password": router.Password = args[i + 1]; break;
                    case "--cert": router.CertificateFile = args[i + 1]; break;
                    case "--cert-password": router.CertificatePassword = args[i + 1]; break;
                    case "--ping": router.PingSeconds = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            router.Start();
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            router.Stop();
            return 0;
        }
    }
}
