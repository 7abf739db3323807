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
using Xunit;

namespace Tests
{
    // The player's jobs through the host's scene and commands, against the game-server stand-in.
    [Collection("Engine")]
    public sealed class HostTests : IDisposable
    {
        readonly Server m_server = new Server();
        readonly StringWriter m_log = new StringWriter();
        readonly int m_port;
        readonly Commands m_commands = new Commands();
        Scene m_scene;

        public HostTests()
        {
            // The server writes its certificate where SSL_CERT_FILE points (cube.runsettings).
            string cert = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Server.DefaultCertPath;
            m_server.Log = TextWriter.Synchronized(m_log);
            m_port = m_server.Start(0, cert);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            m_server.Stop();
        }

        // A fresh phone: engine and the statics a new process starts without, then the host's scene.
        void Launch()
        {
            EngineHost.Reset();
            AndroidUIBinding.Update();
            FacebookUnityPlugin.FacebookPluginLogout();
            ((IDictionary)typeof(PlayerPrefsObf).GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            int dropped;
            Lod0DelayedDiffs.Instance.PopAll(out dropped);
            GameManager.networkConnectionStatus = GameManager.serverReachabilityStatus = GameManager.NetworkStatus.Unknown;
            string data = Path.Combine(Path.GetTempPath(), "cube-tests", "host-" + Guid.NewGuid().ToString("N"));
            Scene.SetDevice(data, "127.0.0.1:" + m_port, Path.Combine(AppContext.BaseDirectory, "Resources"));
            m_scene = Scene.Build();
        }

        // Game time runs at 30 frames a second; the short pause lets the network threads, which keep wall time, go on.
        void Run(string commands, Func<bool> done, string what, int frames = 4000)
        {
            foreach (string line in commands.Split(';'))
                m_commands.Execute(line);
            for (int i = 0; i < frames; i++)
            {
                m_commands.BeforeFrame();
                EngineHost.Frame(1f / 30f);
                Thread.Sleep(5);
                if (m_commands.Idle && done())
                    return;
            }
            throw new TimeoutException("Timed out waiting for " + what + ". Server log:\n" + m_log);
        }

        void RunToPlayable()
        {
            CubeManager cube = null;
            Run("", () => (cube = m_scene.Cube.cubeData).RegisteredPlayer() && cube.CubeMetaDownloader.Active && !m_scene.Game.IgnoreInput
                && Enumerable.Range(0, 6).All(f => cube.Cube.GetFace(f).LOD4.Data[0] == 0) && GameManager.WhiteoutAlpha() == 0f, "a playable cube");
        }

        [Fact]
        public void StartUpGoesThroughSplashWelcomeAndGuestRegistrationToAPlayableCube()
        {
            Launch();
            RunToPlayable();
            Assert.Contains("client_registration: user 1 guest", m_log.ToString());
            Assert.Equal(96, CubeDataManager.size);
            Assert.False(GameObject.Find("SplashScreen"));
            Assert.Equal(1, PlayerPrefs.GetInt("haveShownWelcomeMessage", 0));
            Assert.True(m_scene.Cube.cubeData.GetFace(0).CubletExists(40, 40));
        }

        [Fact]
        public void TapOnACubeletChiselsItAwayAndTheTapReachesTheServer()
        {
            Launch();
            RunToPlayable();
            // From afar a tap zooms in on the front face.
            Run("tap 360 640;wait 30", () => m_scene.Game.lodState == LodState.Lod0, "the zoom");

            Ray ray = m_scene.Camera.ScreenPointToRay(new Vector2(360, 640));
            RaycastHit hit;
            Assert.True(m_scene.View.CurrentFaceCollider.Raycast(ray, out hit, 200f));
            Vector3 local = m_scene.View.CurrentFaceTransform.worldToLocalMatrix * hit.point;
            int face = m_scene.View.iFaceIndex, col = GridHelper.GetCol(96, local.x), row = GridHelper.GetRow(96, local.y);
            IFace iFace = m_scene.Cube.cubeData.GetFace(face);
            Assert.True(iFace.CubletExists(col, row));
            Assert.True(m_server.Cubelet(face, col, row));

            long shards = m_scene.Cube.cubeData.NetShards;
            Run("tap 360 640", () => !iFace.CubletExists(col, row), "the cubelet to go");
            Assert.Equal(shards + 1, m_scene.Cube.cubeData.NetShards);
            Assert.Equal(1, ChainingManager.Me.maxShardsInChain);
            Run("", () => !m_server.Cubelet(face, col, row), "the tap at the server");
        }
    }
}
