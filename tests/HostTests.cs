/*
 * Runs two player flows against the test game server, each test on its own GameSession, because
 * xUnit builds a new class instance per test and Dispose tears the session down. The first follows
 * start-up from splash through the welcome page to guest registration, then checks the face,
 * colours and texture that came from the server. The second zooms in, chisels one cubelet and
 * waits for the server to record it. Both read outcomes from the shared log text, the cube data
 * and the server's own state.
 */
using System;
using System.Text.RegularExpressions;
using CubeData;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The player's jobs through the host's scene and commands, against the game-server stand-in.
    [Collection("Engine")]
    public sealed class HostTests : IDisposable
    {
        readonly GameSession m_game = new GameSession();

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void StartUpGoesThroughSplashWelcomeAndGuestRegistrationToAPlayableCube()
        {
            m_game.Launch();
            // The welcome page shows the server's player count: none yet, or this phone once registered.
            string shown = "ready";
            // The predicate pulls the web view's number from the log, then asks that page for
            // playerNumber; it keeps returning false while the page still reads "ready", and the
            // assignment carries the last answer out to the assertion below.
            m_game.Run("", () => Regex.Match(m_game.Log.ToString(), "\\[web (\\d+)\\] html: Welcome") is Match m && m.Success
                && (shown = UIBinding.RunJavaScript(int.Parse(m.Groups[1].Value), "playerNumber")) != "ready", "the player count on the welcome page");
            Assert.Contains(shown, new[] { "0th", "1st" });
            m_game.Run("", m_game.Playable, "a playable cube");
            Assert.Contains("client_registration: user 1 guest", m_game.Log.ToString());
            // The start-up path has to leave the face size at 96 cubelets.
            Assert.Equal(96, CubeDataManager.size);
            Assert.False(GameObject.Find("SplashScreen"));
            Assert.Equal(1, PlayerPrefs.GetInt("haveShownWelcomeMessage", 0));
            Assert.True(m_game.CubeData.GetFace(0).CubletExists(40, 40));
            // The cube's colours from the server's meta, and the face texture from its asset.
            Assert.Equal(0x33 / 256f, m_game.Scene.Game.shaderManager.topColor.r, 4);
            Assert.Equal(0xCC / 256f, m_game.Scene.Game.shaderManager.bottomColor.r, 4);
            m_game.Run("", () => m_game.Scene.Cube.faces[0].CurrentImage != null, "the face texture");
            Assert.Equal(32, m_game.Scene.Cube.faces[0].CurrentImage.width);
        }

        [Fact]
        public void TapOnACubeletChiselsItAwayAndTheTapReachesTheServer()
        {
            m_game.LaunchToPlayable();
            Scene scene = m_game.Scene;
            // From afar a tap zooms in on the front face.
            m_game.Run("tap 360 640;wait 30", () => scene.Game.lodState == LodState.Lod0, "the zoom");

            (int col, int row) = m_game.Cell(360, 640);
            // The face index is read only after the zoom, so it is the face the tap will hit.
            int face = scene.View.iFaceIndex;
            IFace iFace = m_game.CubeData.GetFace(face);
            Assert.True(iFace.CubletExists(col, row));
            Assert.True(m_game.Server.Cubelet(face, col, row));

            // The count is taken before the tap so that a single chisel shows as exactly one more
            // shard and a chain of one.
            long shards = m_game.CubeData.NetShards;
            m_game.Run("tap 360 640", () => !iFace.CubletExists(col, row), "the cubelet to go");
            Assert.Equal(shards + 1, m_game.CubeData.NetShards);
            Assert.Equal(1, ChainingManager.Me.maxShardsInChain);
            // The server learns of the tap asynchronously, so the test waits for it rather than
            // asserting at once.
            m_game.Run("", () => !m_game.Server.Cubelet(face, col, row), "the tap at the server");
        }
    }
}
