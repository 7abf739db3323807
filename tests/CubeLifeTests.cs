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
	// The cube's life as others shape it: their chiselling seen from afar, the cube and wall texts, the server's news, layer
	// change, game over, and the debug menu.
	[Collection("Engine")]
	public sealed class CubeLifeTests : IDisposable
	{
		readonly GameSession m_game = new GameSession();

		public void Dispose()
		{
			m_game.Dispose();
		}

		// Zoomed in on the front face (the face the scene starts on).
		ViewData ZoomIn()
		{
			m_game.LaunchToPlayable();
			ViewData view = m_game.Scene.View;
			m_game.Run("tap 360 640;wait 30", () => m_game.Scene.Game.lodState == LodState.Lod0, "the zoom");
			return view;
		}

		[Fact]
		public void FromAfarOtherPlayersChisellingSparklesOnTheFaceInView()
		{
			m_game.LaunchToPlayable();
			CubeFace face = m_game.Scene.View.cubeFace;
			// Another player chisels a little in the LOD4 cell (3, 3), untouched until now.
			Vector3 centre = Vector3.zero;
			GridHelper.GetPosition(96, ref centre, 3 * 16 + 8, 3 * 16 + 8);
			Func<bool> sparkling = () => face.GetComponentsInChildren<Sparkle>().Any(s => (s.transform.localPosition - centre).magnitude < 1e-4f);
			Assert.False(sparkling());
			m_game.Server.Clear((int)face.faceID, 50, 50, 2, 2);
			m_game.Run("", sparkling, "a sparkle on the chiselled cell");
			Assert.Equal(LodState.Lod4, m_game.Scene.Game.lodState);
		}

		// The text planes on the face in view, with the widths of their text textures.
		int[] ShownTextWidths(CubeFace face)
		{
			return GameObject.FindGameObjectsWithTag("SurfaceText").Where(p => p.renderer.enabled && p.transform.parent == face.transform)
				.Select(p => p.renderer.material.mainTexture.width).ToArray();
		}

		[Fact]
		public void NewCubeTextFromTheServerIsWrittenOnTheFaceWhenZoomedIn()
		{
			m_game.LaunchToPlayable();
			CubeFace face = m_game.Scene.View.cubeFace;
			// A line of 30 letters at the cube text's font size needs a 1024-pixel texture; the first text, "INSIDE", 128.
			m_game.Server.SetMeta("text", "THE CUBE HOLDS A SECRET INSIDE\nTHE CUBE HOLDS A SECRET INSIDE");
			m_game.Run("tap 360 640;wait 30", () => ShownTextWidths(face).Length > 0 && ShownTextWidths(face).All(w => w == 1024),
				"the new text on the zoomed-in face");
			Assert.Equal(LodState.Lod0, m_game.Scene.Game.lodState);
		}

		// What the four wall timers show, as "dd hh mm ss": the digit-sheet cells (laid out for 1024 pixels in 128-pixel
		// cells, digit n in cell n; the blank stand-in sheet is smaller) of the tens and ones quads of each unit.
		string[] WallTimers()
		{
			return m_game.Scene.Cube.GetComponentsInChildren<WallTextObject>().Select(t => string.Join(" ",
				new[] { 0, 3, 6, 9 }.Select(i => Cell(t.textMesh[i]) + "" + Cell(t.textMesh[i + 1])))).ToArray();
		}

		static int Cell(WallTextMesh quad)
		{
			Vector2 bottomLeft = quad.mesh.uv[2] * quad.renderer.material.mainTexture.width;
			return (int)Math.Round(bottomLeft.x / 128f) + (7 - (int)Math.Round(bottomLeft.y / 128f)) * 8;
		}

		[Fact]
		public void TheWallsShowTheServersTextAndCountDownToTheEndTimeItProjects()
		{
			m_game.LaunchToPlayable();
			// A new end time, and a new wall text: the first, "What is inside the cube?", needs a 512-pixel texture, this one 1024.
			long end = DateTimeOffset.UtcNow.AddDays(2).AddHours(3).AddMinutes(4).AddSeconds(50).ToUnixTimeSeconds();
			m_game.Server.SetMeta("end_time", end);
			m_game.Server.SetMeta("wall_text", "THE CUBE HOLDS A SECRET INSIDE ITS LAYERS");
			m_game.Run("", () => WallTimers().Length == 4 && WallTimers().All(t => t.StartsWith("02 03 04")) && m_game.Scene.Cube.GetComponentsInChildren<WallTextStringObject>()
				.Count(w => w.textMesh.renderer.material.mainTexture.width == 1024) == 4, "the new end time and wall text on the walls");
			string shown = WallTimers()[0];
			Assert.InRange(int.Parse(shown.Substring(9)), 30, 50);
			// The timer runs on the clock: the next second comes.
			m_game.Run("", () => WallTimers()[0] != shown, "the timer to tick");
			Assert.All(WallTimers(), t => Assert.Equal(shown.Substring(0, 9) + (int.Parse(shown.Substring(9)) - 1).ToString("00"), t));
		}

		// The others' clears as the server's admin types them; a line it cannot read changes nothing.
		void ClearTheLayer()
		{
			m_game.Server.Admin("clear 6 0 0 96 96");
			Assert.Contains("? clear 6 0 0 96 96", m_game.Log.ToString());
			for (int f = 0; f < 6; f++)
				m_game.Server.Admin("clear " + f + " 0 0 96 96");
		}

		// The HUD's banner showing and those waiting.
		List<string> Notifications()
		{
			HUDNotificationManager n = m_game.Scene.Game.notificationManager;
			Func<string, object> f = name => typeof(HUDNotificationManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(n);
			List<string> all = new List<string>((Queue<string>)f("queue"));
			if ((bool)f("showing"))
				all.Insert(0, (string)f("currentText"));
			return all;
		}

		[Fact]
		public void WhenTheOthersEmptyTheLayerTheCubeShrinksToTheNextAndTheWitnessEarnsTheLayerBonus()
		{
			m_game.Server.Admin("meta witness_layer_change_bonus_value 50");
			m_game.LaunchToPlayable();
			long shards = m_game.CubeData.NetShards;
			// A message from the server, then the layer emptied: both show as notifications.
			m_game.Server.SetMeta("message", "Hello players");
			ClearTheLayer();
			Assert.Equal(94, m_game.Server.Dimen);

			m_game.Run("", () => CubeDataManager.size == 94, "the next layer");
			Assert.Equal(shards + 50, m_game.CubeData.NetShards);
			m_game.Run("", () => Notifications().Contains("Hello players") && Notifications().Contains("A layer has been cleared! You receive 50 shards."), "the notifications");
			// The new layer is whole: the cubelet in the old first cleared block is back, on faces 0.94 across.
			Assert.True(m_game.CubeData.GetFace(0).CubletExists(5, 5));
			Assert.Equal(0.94f, m_game.Scene.Cube.faces[0].GetComponent<BoxCollider>().size.x, 3);
			// The packet carries the device's own shard total: the bonus, its only earnings.
			m_game.Run("", () => m_game.Server.Packets.Contains("WLB1 layer 96 bonus 50 shards 50"), "the layer bonus at the server");
		}

		[Fact]
		public void WhenThePlayersTapTakesTheLayersLastCubeletTheCubeShrinksToTheNext()
		{
			ViewData view = ZoomIn();
			int face = view.iFaceIndex;
			(int x, int y) = m_game.Cell(360, 640);
			// The others took all but the cubelet under the screen's centre.
			for (int f = 0; f < 6; f++)
				if (f != face)
					m_game.Server.Clear(f, 0, 0, 96, 96);
			m_game.Server.Clear(face, 0, 0, 96, y);
			m_game.Server.Clear(face, 0, y + 1, 96, 95 - y);
			m_game.Server.Clear(face, 0, y, x, 1);
			m_game.Server.Clear(face, x + 1, y, 95 - x, 1);
			Assert.Equal(96, m_game.Server.Dimen);
			m_game.Run("tap 360 640", () => m_game.Server.Dimen == 94 && CubeDataManager.size == 94, "the next layer");
		}

		[Fact]
		public void WhenTheLastLayerIsEmptiedTheGameEndsTheCubeGoesTapsAreIgnoredAndTheWallsShowTheMessagesTaggedForTheCube()
		{
			List<string> exceptions = new List<string>();
			Action<string, string> log = EngineHost.LogHandler;
			EngineHost.LogHandler = (kind, text) => { if (kind == "Exception") exceptions.Add(text); };
			try
			{
				m_game.Server.Admin("message ann Ann What is inside? #whatsinsidethecube");
				m_game.Server.Admin("message bob Bob Nothing but more cube #WhatsInsideTheCube");
				m_game.Server.Admin("message cid Cid Another game");
				// The last layer emptied by the others while the player looks on, zoomed in: the game ends in a whiteout.
				m_game.Server.Admin("meta last_layer 1");
				ZoomIn();
				ClearTheLayer();
				m_game.Run("", () => m_game.Scene.Game.GameOverProcessed, "the game to end");
				Assert.Equal(96, CubeDataManager.size);
				Assert.All(m_game.Scene.Cube.faces, f => Assert.False(f.renderer.enabled));
				Assert.Equal(Scene.CameraOrigin, m_game.Scene.Camera.transform.position);
				Assert.False(m_game.Scene.Cube.cubeTextManager.SurfaceTextEnabled);

				// A tap then moves nothing and sends nothing.
				int packets = m_game.Server.Packets.Length;
				m_game.Run("tap 360 640;wait 60", () => true, "the tap");
				Assert.Equal(Scene.CameraOrigin, m_game.Scene.Camera.transform.position);
				Assert.Equal(LodState.Lod4, m_game.Scene.Game.lodState);
				Assert.Equal(packets, m_game.Server.Packets.Length);

				Func<string[]> shown = () => m_game.Scene.Cube.GetComponentsInChildren<TwitterMeshObject>().Select(t => t.sysFontText.Text).ToArray();
				m_game.Run("", () => shown().Contains("Ann\n@ann\nWhat is inside? #whatsinsidethecube")
					&& shown().Contains("Bob\n@bob\nNothing but more cube #WhatsInsideTheCube"), "the messages on the walls");
				Assert.DoesNotContain(shown(), t => t != null && t.Contains("Another game"));
			}
			finally
			{
				EngineHost.LogHandler = log;
			}
			Assert.Empty(exceptions);
		}

		[Fact]
		public void TheDebugMenuOpensAndItsButtonsClearTheFaceMoveCloseAndGrantTheGiantBonus()
		{
			m_game.LaunchToPlayable();
			DebugManager debug = m_game.Scene.Game.debugManager;
			IFace face = m_game.CubeData.GetFace(m_game.Scene.View.iFaceIndex);
			// The debug icon (bottom left, third of the menu's items) shows the debug panel's buttons.
			HUDToggleElement icon = ((List<HUDToggleElement>)typeof(HUDScript).GetField("menuItemButtons", BindingFlags.NonPublic | BindingFlags.Instance)
				.GetValue(HUDScript.me))[2];
			m_game.Run(GameSession.TapOn(HUDScript.menuButton), () => HUDScript.menuIsOn && icon.m_TransitionPhase == HUDElementSuper.TransitionPhase.None,
				"the menu");
			m_game.Run(GameSession.TapOn(icon), () => DebugManager.bShowDebugDisplay, "the debug panel");

			m_game.Run("press Options", () => debug.open, "the options window");
			Assert.Equal(0, m_game.Scene.Camera.cullingMask);
			m_game.Run("press Online Mode off", () => !m_game.CubeData.Lod0NetworkAccessEnabled, "offline");
			m_game.Run("press Online Mode on", () => m_game.CubeData.Lod0NetworkAccessEnabled, "online again");
			m_game.Run("press Clear Current Face", () => !face.CubletExists(40, 40), "the face cleared");
			Assert.All(Enumerable.Range(0, 96 * 96), i => Assert.False(face.CubletExists(i % 96, i / 96)));
			m_game.Run("type LOCATION 2,40,50;press Move To location", () => !debug.open, "the window closed by the move");
			Assert.Equal(~0, m_game.Scene.Camera.cullingMask);
			m_game.Run("", () => m_game.Scene.View.iFaceIndex == 2 && m_game.Scene.Game.CanProcessInput(), "the move to face 2");
			// A move on the face in view gives input back too.
			m_game.Run("press Options;type 2,40,50 2,80,20;press Move To location", () => !debug.open, "the window closed by the second move");
			m_game.Run("", () => m_game.Scene.Game.CanProcessInput(), "the move on face 2");
			m_game.Run("press Options", () => debug.open, "the options window again");
			m_game.Run("press Close", () => !debug.open, "the window closed");

			long shards = m_game.CubeData.NetShards;
			m_game.Run("press Giant Bonus", () => m_game.CubeData.NetShards == shards + 8000000000L, "four giant bonuses");
			m_game.Run("", () => m_game.Server.Packets.Count(p => p.StartsWith("WLB1 layer 4096 bonus 2000000000")) == 4,
				"the bonuses at the server");
			// The invitation page takes the touches, so the cube behind it is not chiselled, and the Back key: it closes, the game goes on.
			m_game.Run("press Invite", () => m_game.Scene.Game.WebViewActive, "the invitation page");
			m_game.Run("tap 360 640;wait 30", () => true, "a tap on the page");
			Assert.Equal(shards + 8000000000L, m_game.CubeData.NetShards);
			m_game.Run("back", () => !m_game.Scene.Game.WebViewActive, "the page closed");
			Assert.DoesNotContain("[app]", m_game.Log.ToString());
		}
	}
}
