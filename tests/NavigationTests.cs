using System;
using System.Globalization;
using System.Linq;
using CubeData;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
	// Moving about the cube (spin, pan, pinch, the LOD switch, close up over what the others clear) and turning the phone.
	[Collection("Engine")]
	public sealed class NavigationTests : IDisposable
	{
		readonly GameSession m_game = new GameSession();

		public void Dispose()
		{
			m_game.Dispose();
		}

		Scene S
		{
			get { return m_game.Scene; }
		}

		// The point of the current face under a screen position, in cubelets from the face centre (x is NaN off the face).
		Vector3 Under(float x, float y)
		{
			RaycastHit hit;
			if (!S.View.CurrentFaceCollider.Raycast(S.Camera.ScreenPointToRay(new Vector2(x, y)), out hit, 200f))
				return new Vector3(float.NaN, 0f, 0f);
			return (Vector3)(S.View.CurrentFaceTransform.worldToLocalMatrix * hit.point) * CubeDataManager.size;
		}

		bool Visible(string name)
		{
			return GameObject.Find(name).GetComponent<MeshRenderer>().enabled;
		}

		void ZoomIn()
		{
			m_game.Run("tap 360 640", () => S.Game.lodState == LodState.Lod0 && S.View.DistanceFromCube < 0.11f, "the zoom to the face");
		}

		// Further drags take the camera to the face's edge and no further.
		void PanToTheRightEdge()
		{
			for (float x = float.NaN; x != S.Camera.transform.position.x; )
			{
				x = S.Camera.transform.position.x;
				m_game.Run("drag 700 640 20 640;wait 2", () => true, "the drag");
			}
		}

		[Fact]
		public void DraggingFromAfarSpinsTheCubeTheWayTheFingerGoes()
		{
			m_game.LaunchToPlayable();
			Func<float> front = () => S.Camera.WorldToScreenPoint(S.Cube.faces[(int)Face.Forward].transform.position).x;
			float before = front();
			m_game.Run("wait 10", () => true, "the idle spin");
			Assert.True(front() < before, "idle, the cube turns its front face to the left");
			m_game.Run("drag 160 640 560 640", () => front() > 380f, "the front face to turn to the right", 150);
		}

		[Fact]
		public void DraggingCloseUpPansOverTheFaceAndStopsAtItsEdgeWhereATapBesideItClearsNothing()
		{
			m_game.LaunchToPlayable();
			ZoomIn();
			// The face follows the finger.
			Vector3 start = Under(560, 640);
			m_game.Run("drag 560 640 160 640", () => true, "the drag");
			Assert.InRange(Under(160, 640).x, start.x - 0.3f, start.x + 0.3f);
			PanToTheRightEdge();
			Assert.Equal(LodState.Lod0, S.Game.lodState);
			Assert.False(float.IsNaN(Under(360, 640).x));
			Assert.True(float.IsNaN(Under(720, 640).x));
			Assert.InRange(Under(0, 640).x, -48f, -40f);

			// A tap beside the face clears nothing and earns nothing.
			IFace face = m_game.CubeData.GetFace(S.View.iFaceIndex);
			Func<int> left = () => Enumerable.Range(0, 96 * 96).Count(i => face.CubletExists(i % 96, i / 96));
			int before = left();
			long shards = m_game.CubeData.NetShards;
			Assert.True(float.IsNaN(Under(680, 640).x));
			m_game.Run("tap 680 640;wait 5", () => true, "the tap beside the face");
			Assert.Equal(before, left());
			Assert.Equal(shards, m_game.CubeData.NetShards);
		}

		[Fact]
		public void CloseUpOthersClearsShatterSmallAndOverEmptiedCubeletsTheCameraGoesToTheNearestCubeletLeft()
		{
			m_game.LaunchToPlayable();
			ZoomIn();
			int f = S.View.iFaceIndex;
			long shards = m_game.CubeData.NetShards;
			// Others empty the face but for the cubelet at (16, 8): the cubelets in view go in small shatters, and earn the player nothing.
			m_game.Server.Clear(f, 0, 0, 96, 8);
			m_game.Server.Clear(f, 0, 9, 96, 87);
			m_game.Server.Clear(f, 0, 8, 16, 1);
			m_game.Server.Clear(f, 17, 8, 79, 1);
			m_game.Run("", () => S.Cube.GetComponentsInChildren<CubletFX>().Any(fx => !fx.Ready && fx.transform.localScale.x <= 0.6f), "small shatters");
			Func<Vector3> under = () => Under(360, 640) / 96f;
			m_game.Run("", () => GridHelper.GetCol(96, under().x) == 16 && GridHelper.GetRow(96, under().y) == 8, "the camera over the cubelet left");
			Assert.Equal(f, S.View.iFaceIndex);
			Assert.True(m_game.CubeData.GetFace(f).CubletExists(16, 8));
			Assert.Equal(shards, m_game.CubeData.NetShards);
		}

		[Fact]
		public void ATapBesideTheCubeFromAfarZoomsToTheNearestFaceCentre()
		{
			m_game.LaunchToPlayable();
			RaycastHit hit;
			Ray ray = S.Camera.ScreenPointToRay(new Vector2(100, 300));
			Assert.DoesNotContain(S.Cube.faces, face => face.bounds.Raycast(ray, out hit, 200f));
			long shards = m_game.CubeData.NetShards;
			m_game.Run("tap 100 300", () => S.Game.lodState == LodState.Lod0 && S.View.DistanceFromCube < 0.11f, "the zoom to a face");
			Vector3 centre = Under(360, 640);
			Assert.InRange(centre.x, -1f, 1f);
			Assert.InRange(centre.y, -1f, 1f);
			Assert.Equal(shards, m_game.CubeData.NetShards);
		}

		[Fact]
		public void PinchingZoomsInAndOutTheZoomRunsOnTheSameWayAndTheLevelOfDetailFollows()
		{
			m_game.LaunchToPlayable();
			float far = S.View.DistanceFromCube;
			// From afar neither the close-up texture nor the cubelets show.
			Assert.Equal(LodState.Lod4, S.Game.lodState);
			Assert.False(Visible("ScrollTexture") || Visible("CubletMeshManager"));
			// Fingers five times as far apart: a fifth of the distance; let go, the camera glides on a little closer.
			m_game.Run("pinch 360 640 100 500", () => true, "the pinch");
			float near = S.View.DistanceFromCube;
			Assert.InRange(near, far / 6f, far / 4f);
			m_game.Run("wait 30", () => true, "the glide");
			Assert.InRange(S.View.DistanceFromCube, far / 8f, near - 0.2f);
			// The close-up texture shows, and the face's LOD2 map comes from the server.
			Assert.Equal(LodState.Lod1, S.Game.lodState);
			Assert.True(Visible("ScrollTexture") && !Visible("CubletMeshManager"));
			Lod lod2 = m_game.CubeData.Cube.GetFace(S.View.iFaceIndex).LOD2;
			m_game.Run("", () => lod2.Data[4 * lod2.Stride + 4] == 11 * 17, "the face's LOD2");
			m_game.Run("pinch 360 640 100 500;wait 30", () => true, "the pinch");
			Assert.Equal(LodState.Lod0, S.Game.lodState);
			Assert.True(Visible("ScrollTexture") && Visible("CubletMeshManager"));

			near = S.View.DistanceFromCube;
			m_game.Run("pinch 360 640 400 200", () => true, "the pinch out");
			float back = S.View.DistanceFromCube;
			Assert.InRange(back, near * 1.5f, near * 2.5f);
			m_game.Run("wait 30", () => true, "the glide");
			Assert.True(S.View.DistanceFromCube > back);
			m_game.Run("pinch 360 640 500 100;wait 30;pinch 360 640 500 100;wait 30;pinch 360 640 500 100;wait 30", () => true, "the pinch out");
			Assert.Equal(LodState.Lod4, S.Game.lodState);
			Assert.False(Visible("ScrollTexture") || Visible("CubletMeshManager"));
		}

		[Fact]
		public void TurningThePhoneTurnsTheHud()
		{
			m_game.LaunchToPlayable();
			Func<float> menuX = () => float.Parse(GameSession.TapOn(HUDScript.menuButton).Split(' ')[1], CultureInfo.InvariantCulture);
			Assert.Equal(0, HUDManager.canvasOrientation);
			Assert.True(menuX() > 360f);
			// Landscape, home button on the right: the menu button goes to the screen's bottom left and still works.
			m_game.Run("tilt -1 0 0;wait 30", () => HUDManager.canvasOrientation == 90, "the HUD to turn");
			Assert.Equal(new[] { 1280, 720 }, new[] { HUDManager.canvasWidth, HUDManager.canvasHeight });
			m_game.Run(GameSession.TapOn(HUDScript.menuButton), () => HUDScript.menuIsOn, "the menu");
			Assert.True(menuX() < 360f);
			// Laid flat the phone keeps the HUD as it was; upright again, the HUD turns back.
			m_game.Run("tilt 0 0 -1;wait 45", () => true, "the phone laid flat");
			Assert.Equal(90, HUDManager.canvasOrientation);
			m_game.Run("tilt 0 -1 0", () => HUDManager.canvasOrientation == 0, "the HUD to turn back");
		}
	}
}
