using System;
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
            m_game.LaunchToPlayable();
            Assert.Contains("client_registration: user 1 guest", m_game.Log.ToString());
            Assert.Equal(96, CubeDataManager.size);
            Assert.False(GameObject.Find("SplashScreen"));
            Assert.Equal(1, PlayerPrefs.GetInt("haveShownWelcomeMessage", 0));
            Assert.True(m_game.CubeData.GetFace(0).CubletExists(40, 40));
        }

        [Fact]
        public void TapOnACubeletChiselsItAwayAndTheTapReachesTheServer()
        {
            m_game.LaunchToPlayable();
            Scene scene = m_game.Scene;
            // From afar a tap zooms in on the front face.
            m_game.Run("tap 360 640;wait 30", () => scene.Game.lodState == LodState.Lod0, "the zoom");

            Ray ray = scene.Camera.ScreenPointToRay(new Vector2(360, 640));
            RaycastHit hit;
            Assert.True(scene.View.CurrentFaceCollider.Raycast(ray, out hit, 200f));
            Vector3 local = scene.View.CurrentFaceTransform.worldToLocalMatrix * hit.point;
            int face = scene.View.iFaceIndex, col = GridHelper.GetCol(96, local.x), row = GridHelper.GetRow(96, local.y);
            IFace iFace = m_game.CubeData.GetFace(face);
            Assert.True(iFace.CubletExists(col, row));
            Assert.True(m_game.Server.Cubelet(face, col, row));

            long shards = m_game.CubeData.NetShards;
            m_game.Run("tap 360 640", () => !iFace.CubletExists(col, row), "the cubelet to go");
            Assert.Equal(shards + 1, m_game.CubeData.NetShards);
            Assert.Equal(1, ChainingManager.Me.maxShardsInChain);
            m_game.Run("", () => !m_game.Server.Cubelet(face, col, row), "the tap at the server");
        }
    }
}
