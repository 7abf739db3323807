// Runs the game-server stand-in: dotnet run --project stubs/CubeServer -- [port, 0 = any free] [certificate path]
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
            int port = server.Start(args.Length > 0 ? int.Parse(args[0]) : 8443, certPath);
            Console.WriteLine("https://127.0.0.1:" + port + " (certificate " + certPath + "; clients: SSL_CERT_FILE=" + certPath + ", CUBE_DATA_SERVER_DOMAIN=127.0.0.1:" + port + ")");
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
