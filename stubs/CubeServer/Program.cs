// Runs the game-server stand-in and the message search: dotnet run --project stubs/CubeServer -- [port, 0 = any free]
// [certificate path] [message search's port]
// Stops on Ctrl+C or SIGTERM; takes admin lines on standard input (Server.Admin).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CubeServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string certPath = args.Length > 1 ? args[1] : Server.DefaultCertPath;
            Server server = new Server();
            int port = server.Start(args.Length > 0 ? int.Parse(args[0]) : 8443, certPath, args.Length > 2 ? int.Parse(args[2]) : 8444);
            Console.WriteLine("https://127.0.0.1:" + port + " (certificate " + certPath + "; clients: SSL_CERT_FILE=" + certPath + ", CUBE_DATA_SERVER_DOMAIN=127.0.0.1:" + port + ")");
            Console.WriteLine("message search http://127.0.0.1:" + server.SearchPort + " (clients: HTTP_PROXY=http://127.0.0.1:" + server.SearchPort + ")");
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                // Admin lines on standard input (Server.Admin).
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                        server.Admin(line);
                }) { IsBackground = true }.Start();
                stop.Wait();
            }
            server.Stop();
        }
    }
}
