// The start: plays Unity's part. Usage: SSL_CERT_FILE=/tmp/cube-server/cert.pem dotnet run --project host [-- server-domain [data-folder]]
// Without a server domain the game-server stand-in runs in this process on a free port, with a fresh phone; the client
// trusts its certificate through SSL_CERT_FILE, read when the process starts. Commands come on standard input (Commands.cs).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Host
{
	static class Program
	{
		static int Main(string[] args)
		{
			CubeServer.Server server = null;
			string domain = args.Length > 0 ? args[0] : null;
			string cert = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
			if (domain == null && cert == null)
			{
				Console.Error.WriteLine("Run with SSL_CERT_FILE=/tmp/cube-server/cert.pem, where the server stand-in writes the certificate the game trusts.");
				return 1;
			}
			string data = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "cube-host");
			if (domain == null)
			{
				server = new CubeServer.Server();
				server.Log = new ServerLog();
				domain = "127.0.0.1:" + server.Start(0, cert, 0);
				// The message search the game polls after game over is the server's (HttpClient reads this at its first request).
				Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + server.SearchPort);
				if (args.Length < 2 && Directory.Exists(data))
					Directory.Delete(data, true);
			}
			Console.WriteLine("[host] server " + domain + ", data " + data);

			Scene.SetDevice(data, domain, Path.Combine(AppContext.BaseDirectory, "Resources"));
			// The HUD's notifications are drawn, not logged: their text from the server is printed here.
			Scene.Build().Cube.cubeData.OnMessageFromServer += message => Console.WriteLine("[notification] " + message);
			Commands commands = new Commands();
			BlockingCollection<string> lines = new BlockingCollection<string>();
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					lines.Add(line);
				lines.CompleteAdding();
			}) { IsBackground = true }.Start();

			// Frames in real time at about 30 a second; a command is taken when the last one's input is done.
			Stopwatch clock = Stopwatch.StartNew();
			double last = 0;
			while (!commands.Quit)
			{
				string line;
				if (commands.Idle && lines.TryTake(out line))
				{
					Console.WriteLine("> " + line);
					commands.Execute(line);
				}
				else if (commands.Idle && lines.IsCompleted)
					break;
				commands.BeforeFrame();
				double now = clock.Elapsed.TotalSeconds;
				EngineHost.Frame((float)(now - last));
				last = now;
				int sleep = (int)((now + 1.0 / 30 - clock.Elapsed.TotalSeconds) * 1000);
				if (sleep > 0)
					Thread.Sleep(sleep);
			}
			// The phone leaves the game; the process ends (the data library's threads with it) once its save is in.
			Scene.Leave();
			EngineHost.Shutdown();
			if (server != null)
				server.Stop();
			Environment.Exit(0);
			return 0;
		}

		// The server's log, less the client's routine polling unless it failed.
		sealed class ServerLog : StringWriter
		{
			public override void WriteLine(string value)
			{
				if (!value.StartsWith("get_") || value.Contains(": error"))
					Console.WriteLine("[server] " + value);
			}
		}
	}
}
