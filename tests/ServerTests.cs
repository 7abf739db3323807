using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CubeData;
using CubeServer;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The client's network jobs through CubeManager, against the game-server stand-in over HTTPS.
    [Collection("Engine")]
    public sealed class ServerTests : IDisposable
    {
        readonly Server m_server = new Server();
        readonly StringWriter m_log = new StringWriter();
        readonly List<Device> m_devices = new List<Device>();
        readonly int m_port;

        public ServerTests()
        {
            m_server.Log = TextWriter.Synchronized(m_log);
            m_port = m_server.Start(0, Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? Server.DefaultCertPath);
        }

        // The server's lines so far; its writer locks itself for each line.
        string Log()
        {
            lock (m_server.Log)
                return m_log.ToString();
        }

        public void Dispose()
        {
            m_server.Stop();
            EngineHost.Reset();
            foreach (Device d in m_devices)
            {
                try
                {
                    Directory.Delete(d.Root, true);
                }
                catch (IOException)
                {
                }
            }
        }

        Device NewDevice(string name)
        {
            Device d = new Device(name, m_port, Log);
            m_devices.Add(d);
            return d;
        }

        [Fact]
        public void GuestRegistrationReachesTestAndActivatesTheCubeMeta()
        {
            Device first = NewDevice("first");
            first.Launch();
            first.RunUntilActive();
            Assert.Contains("test: user 1", Log());
            first.RunUntil(() => first.Cube.ReadyToPlay() == CubeManager.READY_STATE.READY_STATE_HAVE_TEXTURES, "ready to play");

            // A second phone, not registering yet, shows the player count from the server.
            Device second = NewDevice("second");
            second.AutoRegister = false;
            second.Launch();
            second.RunUntil(() => second.Cube.PlayerCount >= 0, "player count");
            Assert.Equal(1, second.Cube.PlayerCount);
        }

        [Fact]
        public void MetaColoursTextsMessagesAndEndTimeArriveThroughEvents()
        {
            Device d = NewDevice("meta");
            CubeManager cube = d.Launch();
            List<string> messages = new List<string>();
            Color? top = null, bottom = null;
            string text = null;
            int dimen = 0;
            cube.OnTopColorChanged += c => top = c;
            cube.OnBottomColorChanged += c => bottom = c;
            cube.OnTextChanged += t => text = t;
            cube.OnMessageFromServer += m => messages.Add(m);
            cube.OnDimensionChanged += (m, n) => dimen = n;
            d.RunUntil(() => messages.Count > 0 && text != null && top.HasValue && bottom.HasValue, "meta events");
            Assert.Equal(96, dimen);
            Assert.Equal(0x33 / 256f, top.Value.r, 4);
            Assert.Equal(0xCC / 256f, bottom.Value.r, 4);
            Assert.Equal("INSIDE", text);
            Assert.Equal("What is inside the cube?", cube.WallText);
            Assert.Equal(new[] { "Welcome to the cube" }, messages);
            Assert.True(cube.ProjectedEndTime.Display);
            Assert.Equal(2u, cube.ProjectedEndTime.Days);

            m_server.SetMeta("message", "Layer 47 is falling");
            d.RunUntil(() => messages.Count > 1, "a second message");
            Assert.Equal("Layer 47 is falling", messages[1]);
        }

        [Fact]
        public void LodDownloadsFillTheFaces()
        {
            Device d = NewDevice("lod");
            CubeManager cube = d.Launch();
            d.RunUntil(() => Enumerable.Range(0, 6).All(f => cube.Cube.GetFace(f).LOD4.Data[0] == 0), "LOD4 of every face");
            IntegratedFace face = cube.Cube.GetFace(0);
            Assert.Equal(14 * 17, face.LOD4.Data[face.LOD4.Stride + 1]);
            Assert.False(cube.GetFace(5).CubletExists(3, 3));
            Assert.True(cube.GetFace(5).CubletExists(40, 40));

            d.View = Device.Interest.Face0;
            d.RunUntil(() => face.LOD2.Data[4 * face.LOD2.Stride + 4] < 255, "LOD2 of face 0");
            Assert.Equal(11 * 17, face.LOD2.Data[4 * face.LOD2.Stride + 4]);

            // The server's LOD0 shows the diagonal 16..31 gone: present here, so delayed diffs.
            d.View = Device.Interest.Region;
            d.Region = new Rectangle(16, 16, 16, 16);
            d.RunUntil(() => cube.GetNumLod0DelayedDiffsToMerge() == 16, "LOD0 of a region");
            Assert.True(cube.GetFace(0).CubletExists(20, 20));
            d.View = Device.Interest.Face0;
            d.Frame();
            Assert.False(cube.GetFace(0).CubletExists(20, 20));
            Assert.True(cube.GetFace(0).CubletExists(21, 20));
        }

        [Fact]
        public void TappedCubeletReachesTheServerAndAnotherClientSeesItAsADelayedDiff()
        {
            Device tapper = NewDevice("tapper");
            CubeManager cube = tapper.Launch();
            tapper.RunUntilActive();
            Assert.NotNull(cube.GetFace(0).ClearMicrocube(40, 40, 1, 0));
            Assert.False(cube.GetFace(0).CubletExists(40, 40));
            tapper.RunUntil(() => !m_server.Cubelet(0, 40, 40), "the tap at the server");
            Assert.Contains("REV8 taps 1 face 0 shards 1", m_server.Packets);
            tapper.RunUntil(() => Log().Contains("lod4 0060 rev 2 NULL"), "the LOD4 diff taken");
            Assert.Contains("lod4 0060 rev 1 DIFF", Log());

            Device other = NewDevice("other");
            CubeManager otherCube = other.Launch();
            other.View = Device.Interest.Region;
            other.Region = new Rectangle(32, 32, 32, 32);
            other.RunUntil(() => otherCube.GetNumLod0DelayedDiffsToMerge() > 0, "the other player's clear");
            int x, y;
            otherCube.PopRandomDelayedDiff(out x, out y);
            Assert.Equal((40, 40), (x, y));
            Assert.Equal(0, otherCube.GetNumLod0DelayedDiffsToMerge());
        }

        [Fact]
        public void ShopArrivesAndBuyingWithShardsReachesTheServer()
        {
            Device d = NewDevice("shop");
            CubeManager cube = d.Launch();
            d.RunUntil(() => cube.IsShopAvailable() && cube.NetShards == 100, "the shop and the shards");
            Assert.True(File.Exists(new Uri(cube.GetShopURL()).LocalPath));
            Assert.Equal("Shop=Shop", File.ReadAllText(new Uri(cube.GetLocalisationTextFile()).LocalPath));
            Assert.NotNull(cube.Player.GetItemType(1));

            cube.GiveClearScreenBonus(400, 120, 7);
            cube.GiveLayerChangeBonus(98, 3);
            Assert.Equal(110, cube.NetShards);
            cube.Player.BuyPurchaseOption(1);
            Assert.Equal(105, cube.NetShards);
            Assert.Equal(3, cube.Player.GetItemWithItemSpecificationId(1).quantity);
            d.RunUntil(() => m_server.Packets.Contains("BPO1 option 1 instance 1 shards 5"), "the purchase at the server");
            Assert.Equal(new[] { "CSB1 area 400 cleared 120 bonus 7 shards 7", "WLB1 layer 98 bonus 3 shards 10", "BPO1 option 1 instance 1 shards 5" }, m_server.Packets);
        }

        [Fact]
        public void FaceTextureAssetIsDecryptedIntoATexture()
        {
            Device d = NewDevice("texture");
            CubeManager cube = d.Launch();
            Texture2D texture = null;
            cube.GetFace(0).onTextureChanged += (t, isTop) => texture = t;
            d.RunUntil(() => texture != null, "the face texture");
            Assert.Equal(32, texture.width);
            Assert.Equal(32, texture.height);
            Assert.Equal(AssetManager.AssetStatus.Available, cube.AssetManager.GetAssetStatus(Server.FaceAsset));
        }

        [Fact]
        public void PurchaseReceiptAndAutoChiselPurchaseAreAnsweredUnpaid()
        {
            Device d = NewDevice("receipt");
            File.WriteAllLines(Path.Combine(d.Persistent, "receiptLog.txt"), new[] { "receipt-1" });
            CubeManager cube = d.Launch();
            int? credited = null;
            cube.Player.onReceiptValidated += s => credited = s;
            d.RunUntil(() => credited.HasValue && cube.NetShards == 100, "the receipt answer");
            Assert.Equal(0, credited.Value);
            Assert.Equal(new[] { "receipt-1" }, m_server.Receipts);
            Assert.Empty(File.ReadAllLines(Path.Combine(d.Persistent, "receiptLog.txt")));
            Assert.Equal(100, cube.NetShards);

            cube.AutoChiselAmount(10, "chisel10", "GooglePlay", "receipt-2");
            d.RunUntil(() => m_server.Packets.Contains("AC02 amount 10 unpaid: chisel10 GooglePlay receipt-2"), "the auto-chisel purchase at the server");
        }

        [Fact]
        public void CubeAndUploadQueueSurviveARestart()
        {
            Device d = NewDevice("restart");
            CubeManager cube = d.Launch();
            d.RunUntil(() => cube.Cube.GetFace(0).LOD4.Data[0] == 0, "LOD4");
            int lod4Stride = cube.Cube.GetFace(0).LOD4.Stride;
            cube.UploadNetworkAccessEnabled = false;
            cube.GetFace(0).ClearMicrocube(50, 50, 1, 0);
            cube.SyncFlushTapPacketsToDisk();
            cube.ExecutePersistentDataSave();
            string saved = Path.Combine(d.Cache, "cubedata", "f5.lod4");
            d.RunUntil(() => File.Exists(saved) && QueuedFiles(d) > 0, "the persister's save and the queued tap");
            cube.SetNetworkAccess(false);

            cube = d.Launch();
            d.RunUntil(() => cube.Cube.GetFace(0).LOD4.Data[lod4Stride + 1] == 14 * 17, "the saved LOD4");
            Assert.False(cube.GetFace(0).CubletExists(50, 50));
            Assert.False(cube.GetFace(0).CubletExists(3, 3));
            Assert.True(cube.GetFace(0).CubletExists(40, 40));
            Assert.True(m_server.Cubelet(0, 50, 50));

            cube.SetNetworkAccess(true);
            d.RunUntil(() => !m_server.Cubelet(0, 50, 50), "the queued tap at the server");
        }

        [Fact]
        public void ReplayedUploadIsAnswered402AndDropped()
        {
            Device d = NewDevice("replay");
            CubeManager cube = d.Launch();
            d.RunUntilActive();
            cube.UploadNetworkAccessEnabled = false;
            cube.GetFace(0).ClearMicrocube(60, 60, 1, 0);
            cube.SyncFlushTapPacketsToDisk();
            d.RunUntil(() => QueuedFiles(d) > 0, "the queued tap");
            string queue = Path.Combine(d.Persistent, "TapUpdateCache"), copy = Path.Combine(d.Root, "queue-copy");
            CopyTree(queue, copy);
            cube.UploadNetworkAccessEnabled = true;
            d.RunUntil(() => !m_server.Cubelet(0, 60, 60), "the tap at the server");

            // The phone comes back with the queue as it was before that upload.
            EngineHost.Reset();
            Directory.Delete(queue, true);
            CopyTree(copy, queue);
            cube = d.Launch();
            d.RunUntil(() => Log().Contains("serv: error 402"), "the replay");
            cube.GetFace(0).ClearMicrocube(61, 61, 1, 0);
            d.RunUntil(() => !m_server.Cubelet(0, 61, 61), "the next tap at the server");
        }

        static int QueuedFiles(Device d)
        {
            return Directory.GetFiles(Path.Combine(d.Persistent, "TapUpdateCache"), "cache.*", SearchOption.AllDirectories).Length;
        }

        static void CopyTree(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to), true);
        }
    }
}
