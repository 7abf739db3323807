using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CubeData;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// One phone running the client against the server stand-in: its own storage, PlayerPrefs and
    /// device id; Launch starts (or restarts) the app there and Frame drives CubeManager as the
    /// game does each frame.
    /// </summary>
    public sealed class Device
    {
        public enum Interest { Cube, Face0, Region }

        public readonly string Root;
        readonly string m_name;
        readonly int m_port;
        readonly Func<string> m_serverLog;
        public CubeManager Cube;
        public Interest View = Interest.Cube;
        public Rectangle Region = new Rectangle(0, 0, 16, 16);
        public bool AutoRegister = true;

        public Device(string name, int port, Func<string> serverLog)
        {
            m_name = name;
            m_port = port;
            m_serverLog = serverLog;
            Root = Path.Combine(Path.GetTempPath(), "cube-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Persistent);
        }

        public string Persistent
        {
            get { return Path.Combine(Root, "persistent"); }
        }

        public string Cache
        {
            get { return Path.Combine(Root, "cache"); }
        }

        // A new process: engine state, and the CubeData statics a new process starts without.
        public CubeManager Launch()
        {
            EngineHost.Reset();
            EngineHost.SetPlatform(RuntimePlatform.Android);
            EngineHost.SetPaths(Persistent, Cache);
            EngineHost.SetDevice("device-" + m_name, "Test phone", "Android 14", 4096, DeviceType.Handheld, string.Empty);
            EngineHost.SetPlayerPrefsFile(Path.Combine(Root, "prefs.txt"));
            PlayerPrefs.SetString("CUBE_DATA_SERVER_DOMAIN", "127.0.0.1:" + m_port);
            ((IDictionary)typeof(PlayerPrefsObf).GetField("s_values", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            int dropped;
            Lod0DelayedDiffs.Instance.PopAll(out dropped);
            Cube = new CubeManager();
            return Cube;
        }

        // GameManager.TestAutoRegistration, the view's interest, then CubeManager.Update.
        public void Frame()
        {
            if (AutoRegister && !Cube.RegisteredPlayer() && !Cube.RegistrationAttemptInProgress())
                Cube.AttemptRegistration(true);
            if (View == Interest.Cube)
                Cube.RegisterInterestInWholeCube();
            else if (View == Interest.Face0)
                Cube.RegisterInterestInFace(0);
            else if (View == Interest.Region)
                Cube.RegisterInterestInRegion(0, new Rectangle(Region.X, Region.Y, Region.Width, Region.Height));
            Cube.Update();
        }

        public void RunUntil(Func<bool> done, string what, double seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out waiting for " + what + ". Server log:\n" + m_serverLog());
                Frame();
                Thread.Sleep(10);
            }
        }

        public void RunUntilActive()
        {
            RunUntil(() => Cube.RegisteredPlayer() && Cube.CubeMetaDownloader.Active && Cube.Dimen == 96, "registration and cube meta");
        }
    }
}
