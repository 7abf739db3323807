using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CubeData;
using CubeServer;
using Host;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// The game as the host starts it, on a fresh phone (its data folder), against the game-server stand-in:
    /// Run feeds typed commands and steps frames until a condition holds.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        public readonly Server Server = new Server();
        public readonly StringWriter Log = new StringWriter();
        public readonly Commands Commands = new Commands();
        public readonly int Port;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "cube-tests", "host-" + Guid.NewGuid().ToString("N"));
        public Scene Scene;

        public GameSession()
        {
            // The server writes its certificate where SSL_CERT_FILE points (cube.runsettings).
            Server.Log = TextWriter.Synchronized(Log);
            UIBinding.Output = Log;
            // The message search listens where HTTP_PROXY (cube.runsettings) points the client.
            Port = Server.Start(0, Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Server.DefaultCertPath,
                new Uri(Environment.GetEnvironmentVariable("HTTP_PROXY") ?? "http://127.0.0.1:0").Port);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            UIBinding.Output = null;
            Server.Stop();
            try
            {
                Directory.Delete(Data, true);
            }
            catch (IOException)
            {
            }
        }

        public CubeManager CubeData
        {
            get { return Scene.Cube.cubeData; }
        }

        // The game starts on the phone: engine and the statics a new process starts without, then the host's scene.
        public void Launch()
        {
            EngineHost.Reset();
            AndroidUIBinding.Update();
            FacebookUnityPlugin.FacebookPluginLogout();
            ((IDictionary)typeof(PlayerPrefsObf).GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            ((IDictionary)typeof(UIBinding).GetField("s_views", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            int dropped;
            Lod0DelayedDiffs.Instance.PopAll(out dropped);
            GameManager.networkConnectionStatus = GameManager.serverReachabilityStatus = GameManager.NetworkStatus.Unknown;
            DebugManager.bShowDebugDisplay = false;
            Scene.SetDevice(Data, "127.0.0.1:" + Port, Path.Combine(AppContext.BaseDirectory, "Resources"));
            Scene = Scene.Build();
        }

        // Game time runs at 30 frames a second; the short pause lets the network threads, which keep wall time, go on.
        public void Run(string commands, Func<bool> done, string what, int frames = 4000)
        {
            foreach (string line in commands.Split(';'))
                Commands.Execute(line);
            for (int i = 0; i < frames; i++)
            {
                Commands.BeforeFrame();
                EngineHost.Frame(1f / 30f);
                Thread.Sleep(5);
                if (Commands.Idle && done())
                    return;
            }
            throw new TimeoutException("Timed out waiting for " + what + ". Server log:\n" + Log);
        }

        // The typed tap on a HUD element's centre on screen.
        public static string TapOn(HUDElementSuper e)
        {
            FieldInfo tl = typeof(HUDElementSuper).GetField("screenTL", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo br = typeof(HUDElementSuper).GetField("screenBR", BindingFlags.NonPublic | BindingFlags.Instance);
            Vector2 c = ((Vector2)tl.GetValue(e) + (Vector2)br.GetValue(e)) * 0.5f;
            return FormattableString.Invariant($"tap {c.x} {c.y}");
        }

        // The cubelet under a screen point of the face in view.
        public (int, int) Cell(float sx, float sy)
        {
            RaycastHit hit;
            Xunit.Assert.True(Scene.View.CurrentFaceCollider.Raycast(Scene.Camera.ScreenPointToRay(new Vector2(sx, sy)), out hit, 200f));
            Vector3 local = Scene.View.CurrentFaceTransform.worldToLocalMatrix * hit.point;
            return (GridHelper.GetCol(CubeDataManager.size, local.x), GridHelper.GetRow(CubeDataManager.size, local.y));
        }

        // Registered, the cube meta active, input taken, every face's LOD4 in and the whiteout gone.
        public bool Playable()
        {
            CubeManager cube = CubeData;
            return cube.RegisteredPlayer() && cube.CubeMetaDownloader.Active && !Scene.Game.IgnoreInput
                && Enumerable.Range(0, 6).All(f => cube.Cube.GetFace(f).LOD4.Data[0] == 0) && GameManager.WhiteoutAlpha() == 0f;
        }

        public void LaunchToPlayable()
        {
            Launch();
            Run("", Playable, "a playable cube");
        }
    }
}
