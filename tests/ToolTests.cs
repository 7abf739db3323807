/*
 * Checks shop-bought tools by driving the game through a host session. Each test sends
 * BoughtSomething messages for its options, opens the HUD menu, chooses a tool and zooms in with a
 * tap. It then taps, drags or tilts, and checks the face's cubelets, the tool counts, the HUD
 * timer and the shard total. Choose needs the open menu from BuyAndOpenMenu, because it taps a HUD
 * button. ZoomIn needs a chosen tool, since it waits until that tool works at the tapped point.
 * The golden badger helpers read a private GameManager list by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CubeData;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Tools bought with shards (the shop's BoughtSomething callback), chosen from the HUD menu and used on the cube.
    [Collection("Engine")]
    public sealed class ToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own session, released
        /// in Dispose.
        /// </summary>
        readonly GameSession m_game = new GameSession();

        public void Dispose()
        {
            m_game.Dispose();
        }

        ToolManager Tools
        {
            get { return m_game.Scene.Game.toolManager; }
        }

        IFace Face
        {
            get { return m_game.Scene.View.cubeFace.iFace; }
        }

        HUDToolElement Button(int tool)
        {
            // First throws when no HUD element holds that tool id, so call this only after the
            // tools are on the HUD.
            return HUDScript.toolElementHolder.ToolElements.First(e => e.MyTool.dataID == tool);
        }

        // A playable cube, the options bought with shards, the menu open with their buttons in place.
        void BuyAndOpenMenu(params int[] options)
        {
            m_game.LaunchToPlayable();
            PlayerData player = m_game.CubeData.Player;
            // Purchases are sent only once the player's shop spec knows every option and at least
            // 100 shards are held.
            m_game.Run("", () => options.All(o => player.GetItemType(o) != null) && m_game.CubeData.NetShards >= 100, "the shop spec and the shards");
            // One send per option, joined with semicolons; the wait counts distinct options, so
            // BuyAndOpenMenu(3, 3) buys the blast twice yet expects a single button.
            m_game.Run(string.Join(";", options.Select(o => "send GameManager BoughtSomething " + o)), () => HUDScript.toolElementHolder.ToolElements?.Length == options.Distinct().Count(), "the tools on the HUD");
            // Waiting until every button's transition phase is None keeps later taps from landing
            // on buttons still sliding in.
            m_game.Run(GameSession.TapOn(HUDScript.menuButton), () => HUDScript.menuIsOn && options.All(o => Button(o).m_TransitionPhase == HUDElementSuper.TransitionPhase.None), "the open menu");
        }

        void Choose(int tool)
        {
            m_game.Run(GameSession.TapOn(Button(tool)), () => Tools.CurrentToolID() == tool, "tool " + tool);
        }

        // A tap from afar zooms in to where the chosen tool works.
        void ZoomIn()
        {
            m_game.Run("tap 360 640", () => Tools.CurrentToolWorksAtPos(), "the zoom for the tool");
            // The predicate is already true, so this only lets 30 steps pass while the zoom
            // settles.
            m_game.Run("wait 30", () => true, "the zoom's end");
        }

        [Fact]
        public void ChoosingAToolFromTheMenuUsesItOnTheNextTap()
        {
            BuyAndOpenMenu(1);
            Choose(1);
            Assert.True(Button(1).IsOn);
            ZoomIn();
            (int x, int y) = m_game.Cell(360, 640);
            long shards = m_game.CubeData.NetShards;
            m_game.Run("tap 360 640", () => !Face.CubletExists(x, y), "the tap");
            m_game.Run("wait 5", () => true, "the 3x3");
            // The whole 5x5 block around the tapped cell must be gone.
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    Assert.False(Face.CubletExists(x + dx, y + dy));
            // The cell three to the right must remain, so the clearing stops two cells out on that
            // side.
            Assert.True(Face.CubletExists(x + 3, y));
            // One use leaves 2 available.
            Assert.Equal(2, Button(1).MyTool.QuantityAvailable);
            Assert.True(m_game.CubeData.NetShards >= shards + 25);
        }

        [Fact]
        public void ATimedToolCountsDownOnTheHudHoldsOffAnotherToolAndThenGivesWayToTheDefaultTool()
        {
            BuyAndOpenMenu(1, 2);
            Choose(2);
            ZoomIn();
            m_game.Run("wait 15", () => true, "the tool held without use");
            // After 15 steps held without a tap, the counter still reads 2, so it starts only on
            // use.
            Assert.Equal(2f, HUDScript.timeCounter.FloatNumber);
            m_game.Run("tap 360 640", () => HUDScript.timeCounter.FloatNumber < 1.5f, "the counter running");
            Assert.True(HUDScript.timeCounter.FloatNumber > 0f);
            Assert.Equal(2, Tools.CurrentToolID());
            // While it runs, another tool cannot be taken.
            m_game.Run(GameSession.TapOn(Button(1)) + ";wait 2", () => true, "the other tool's button");
            Assert.Equal(2, Tools.CurrentToolID());
            Assert.False(Button(1).IsOn);
            Assert.True(Button(2).IsOn);
            m_game.Run("", () => Tools.IsDefaultTool(), "the tool's end", 90);
            // At the end the counter is back at 0 and the tool's button is off and hidden.
            Assert.Equal(0f, HUDScript.timeCounter.FloatNumber);
            Assert.False(Button(2).IsOn);
            Assert.True(Button(2).Hidden);
        }

        [Fact]
        public void ABlastPlacedOnTheCubeGoesOffWhenTapped()
        {
            BuyAndOpenMenu(3);
            Choose(3);
            ZoomIn();
            (int x, int y) = m_game.Cell(360, 640);
            // The first tap places the blast; the cell below it stays until it goes off.
            m_game.Run("tap 360 640", () => Tools.PlacedToolAtLocation(x, y) != null, "the blast on the cube");
            Assert.True(Face.CubletExists(x, y));
            Assert.Equal(1, Button(3).MyTool.QuantityAvailable);
            // Tapping the tool's own button again puts it away and returns the default tool.
            m_game.Run(GameSession.TapOn(Button(3)), () => Tools.IsDefaultTool(), "the tool put away");
            // The blast is set off by tapping it with the default tool; the diagonal neighbour
            // going shows the blast has gone off.
            m_game.Run("wait 10;tap 360 640", () => Tools.PlacedToolAtLocation(x, y) == null && !Face.CubletExists(x - 1, y - 1), "the blast");
            m_game.Run("wait 5", () => true, "the 3x3");
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    Assert.False(Face.CubletExists(x + dx, y + dy));
            Assert.True(Face.CubletExists(x + 3, y));
            // The blast that went off is spent, leaving one owned.
            Assert.Equal(1, Button(3).MyTool.QuantityOwned);
        }

        // Cubelets cleared within a few cells of (x, y) on one side: dx > 1 or dx < -1.
        int ClearedBeside(int x, int y, int side)
        {
            // Counts a block 13 rows high and 7 columns wide, at most 91 cells, from dx 2 to 8 on
            // one side; for side -1 that is x-8 to x-2. The tapped cell and its direct neighbours
            // are left out.
            int n = 0;
            for (int dy = -6; dy <= 6; dy++)
                for (int dx = 2; dx <= 8; dx++)
                    if (!Face.CubletExists(x + side * dx, y + dy))
                        n++;
            return n;
        }

        [Fact]
        public void ABadgerRollsTheWayTheDeviceIsTiltedClearingCubelets()
        {
            BuyAndOpenMenu(7);
            Choose(7);
            ZoomIn();
            (int x, int y) = m_game.Cell(360, 640);
            long shards = m_game.CubeData.NetShards;
            // A tilt of -1 on y sends the badger toward +x, and nothing should clear on the -x
            // side.
            m_game.Run("tilt 0 -1 0;tap 360 640", () => ClearedBeside(x, y, 1) >= 3, "the badger rolling one way");
            Assert.Equal(0, ClearedBeside(x, y, -1));
            Assert.Equal(2, Button(7).MyTool.QuantityOwned);
            // Reversing the tilt must bring clearing on the other side.
            m_game.Run("tilt 0 1 0", () => ClearedBeside(x, y, -1) >= 3, "the badger rolling back the other way");
            Assert.True(m_game.CubeData.NetShards >= shards + 6);
        }

        [Fact]
        public void PaintGoesOnByTapAndStrokeWipesOffByTapAndGoesOffWhenPutAway()
        {
            BuyAndOpenMenu(6);
            Choose(6);
            ZoomIn();
            (int x, int y) = m_game.Cell(360, 640);
            (int x2, int y2) = m_game.Cell(560, 640);
            m_game.Run("tap 360 640", () => Tools.PlacedToolAtLocation(x, y) != null, "paint on a tap");
            m_game.Run("drag 360 640 560 640", () => Tools.PlacedToolAtLocation(x2, y2) != null, "paint along a stroke");
            int painted = Tools.placeableToolPositions.Count;
            Assert.True(painted >= 3);
            // Each painted cell uses one of 40; with 4 cells painted, 36 remain.
            Assert.Equal(40 - painted, Button(6).MyTool.QuantityAvailable);
            m_game.Run("wait 10;tap 360 640", () => Tools.PlacedToolAtLocation(x, y) == null, "the paint wiped by a tap");
            Assert.Equal(painted - 1, Tools.placeableToolPositions.Count);
            // Wiping paint leaves the cubelets under it in place.
            Assert.True(Face.CubletExists(x, y) && Face.CubletExists(x2, y2));
            // Putting the paint away sets off what is left, clearing the stroke's end; the first
            // cell stays because its paint was already wiped.
            m_game.Run(GameSession.TapOn(Button(6)), () => Tools.placeableToolPositions.Count == 0 && !Face.CubletExists(x2, y2), "the paint going off");
            Assert.True(Face.CubletExists(x, y));
            Assert.True(Tools.IsDefaultTool());
        }

        // Screen points over golden badgers' cubelets on the face in view, clear of the HUD.
        List<(string, int, int)> GoldenBadgersInView()
        {
            GameManager gm = m_game.Scene.Game;
            gm.GenerateGoldenBadgerList();
            // Entries pack a position as x + y*4096 + face*4096*4096; face 2, x 10, y 3 gives 10 +
            // 12288 + 33554432 = 33566730.
            var golden = (List<int>)typeof(GameManager).GetField("m_nGoldenBadgerPositionList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gm);
            var found = new List<(string, int, int)>();
            // Scans an 8-pixel grid and keeps points the HUD does not cover, one point per
            // cubelet, the first found.
            for (float sy = 100; sy <= 1180; sy += 8)
                for (float sx = 40; sx <= 680; sx += 8)
                {
                    (int x, int y) = m_game.Cell(sx, sy);
                    if (golden.Contains(x + y * 4096 + m_game.Scene.View.iFaceIndex * 4096 * 4096) && Face.CubletExists(x, y)
                        && !gm.hudManager.UIBlocksTap(new Vector2(sx, sy)) && !found.Any(f => f.Item2 == x && f.Item3 == y))
                        found.Add((FormattableString.Invariant($"tap {sx} {sy}"), x, y));
                }
            return found;
        }

        // The blast placed over a golden badger and set off by a finger; gives the shards it brought.
        long BlastByFinger((string tap, int x, int y) at)
        {
            long shards = m_game.CubeData.NetShards;
            // The first tap places the blast over the badger; the second, after a wait, sets it
            // off.
            m_game.Run("wait 10;" + at.tap, () => Tools.PlacedToolAtLocation(at.x, at.y) != null, "the blast over a golden badger");
            m_game.Run("wait 10;" + at.tap, () => !Face.CubletExists(at.x, at.y), "the blast by a finger");
            m_game.Run("wait 10", () => true, "the rest of the blast");
            // The result is the shard difference across the blast.
            return m_game.CubeData.NetShards - shards;
        }

        [Fact]
        public void GoldenBadgersStayLockedWithoutTheirPurchase()
        {
            // Two blasts are bought, one for each golden badger.
            BuyAndOpenMenu(3, 3);
            Choose(3);
            ZoomIn();
            var golden = GoldenBadgersInView();
            Assert.True(golden.Count >= 2);
            // While locked, a golden badger still pays some shards, but under 100000.
            Assert.InRange(BlastByFinger(golden[0]), 1, 99999);
            // Bit 4 of the shop unlocks stays clear.
            Assert.Equal(0, m_game.Scene.Game.cubeDataManager.GetShopUnlocks() & 4);

            // A receipt typed as the store's callback unlocks nothing.
            m_game.Run("send GameManager IAPSendOnTransactionReceipt Android___START___{\"orders\":[{\"productId\":\"nonconsumable002\",\"purchaseState\":0}]};wait 30", () => true, "the typed receipt");
            // A receipt sent as a game message leaves the bit clear.
            Assert.Equal(0, m_game.Scene.Game.cubeDataManager.GetShopUnlocks() & 4);
            // A purchase reported through the Android data class with a signature is what sets bit
            // 4.
            com.pm22cans.curiosity.AndroidCubeData.ReportPurchaseForTest("{\"orders\":[{\"productId\":\"nonconsumable002\",\"purchaseState\":0}]}", "sig");
            m_game.Run("", () => (m_game.Scene.Game.cubeDataManager.GetShopUnlocks() & 4) != 0, "the unlock", 300);
            // Once unlocked, the second golden badger pays over 100000 shards.
            Assert.True(BlastByFinger(golden[1]) > 100000);
        }
    }
}
