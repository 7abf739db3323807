using System;
using System.IO;
using System.Linq;
using CubeData;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The client's network jobs beside the player's, through the host's game: store receipts, and the phone's cube
    // and upload queue over a restart.
    [Collection("Engine")]
    public sealed class ServerTests : IDisposable
    {
        readonly GameSession m_game = new GameSession();

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void AStoreReceiptLeftOnThePhoneAndAnAutoChiselPurchaseAreAnsweredUnpaid()
        {
            // The billing side logged a receipt on the phone before the game starts.
            string log = Path.Combine(m_game.Data, "files", "receiptLog.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllLines(log, new[] { "receipt-1" });
            m_game.LaunchToPlayable();
            m_game.Run("", () => File.ReadAllLines(log).Length == 0, "the receipt answered");
            Assert.Equal(new[] { "receipt-1" }, m_game.Server.Receipts);
            Assert.Equal(100, m_game.CubeData.NetShards);

            com.pm22cans.curiosity.AndroidCubeData.ReportPurchaseForTest("{\"orders\":[{\"productId\":\"consumable013\",\"purchaseState\":0}]}", "sig");
            m_game.Run("", () => m_game.Server.Packets.Any(p => p.StartsWith("AC02 amount 10000 unpaid: consumable013 GOOGLE")), "the auto-chisel purchase at the server");
        }

        // Offline from the debug panel (the one the HUD's debug icon shows), zoomed in, a cubelet chiselled: its tap waits in the queue.
        (int, int, int) ChiselOffline()
        {
            m_game.LaunchToPlayable();
            DebugManager.bShowDebugDisplay = true;
            m_game.Run("press Options;press Online Mode off;press Close", () => !m_game.Scene.Game.debugManager.open && !m_game.CubeData.Lod0NetworkAccessEnabled, "offline");
            m_game.Run("tap 360 640;wait 30", () => m_game.Scene.Game.lodState == LodState.Lod0, "the zoom");
            (int x, int y) = m_game.Cell(360, 640);
            int face = m_game.Scene.View.iFaceIndex;
            m_game.Run("tap 360 640", () => !m_game.CubeData.GetFace(face).CubletExists(x, y), "the cubelet to go");
            return (face, x, y);
        }

        [Fact]
        public void TheCubeAndTheTapsQueuedOfflineSurviveARestart()
        {
            (int face, int x, int y) = ChiselOffline();
            Scene.Leave();
            m_game.Launch();
            // Still offline, as the phone was left: the cube and the chiselled cubelet come from its storage.
            m_game.Run("", () => Enumerable.Range(0, 6).All(f => m_game.CubeData.Cube.GetFace(f).LOD4.Data[0] == 0) && !m_game.CubeData.GetFace(face).CubletExists(x, y), "the saved cube");
            Assert.True(m_game.Server.Cubelet(face, x, y));
            DebugManager.bShowDebugDisplay = true;
            m_game.Run("press Options;press Online Mode on;press Close", () => !m_game.Server.Cubelet(face, x, y), "the queued tap at the server");
        }

        [Fact]
        public void AnUploadReplayedAfterARestartIsAnswered402AndDropped()
        {
            (int face, int x, int y) = ChiselOffline();
            string queue = Path.Combine(Application.persistentDataPath, "TapUpdateCache");
            m_game.Run("", () => Directory.GetFiles(queue, "cache.*", SearchOption.AllDirectories).Length > 0, "the queued tap on disk");
            var saved = Directory.GetFiles(queue, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
            m_game.Run("press Options;press Online Mode on;press Close", () => !m_game.Server.Cubelet(face, x, y), "the tap at the server");

            // The phone comes back with the queue as it was before that upload.
            Scene.Leave();
            foreach (string f in Directory.GetFiles(queue, "*", SearchOption.AllDirectories))
                File.Delete(f);
            foreach (var f in saved)
                File.WriteAllBytes(f.Key, f.Value);
            m_game.LaunchToPlayable();
            m_game.Run("", () => m_game.Log.ToString().Contains("serv: error 402"), "the replay");
            m_game.Run("tap 360 640;wait 30", () => m_game.Scene.Game.lodState == LodState.Lod0, "the zoom");
            (x, y) = m_game.Cell(360, 640);
            face = m_game.Scene.View.iFaceIndex;
            m_game.Run("tap 360 640", () => !m_game.Server.Cubelet(face, x, y), "the next tap at the server");
        }
    }
}
