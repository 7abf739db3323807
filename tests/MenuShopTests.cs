/*
 * Drives the HUD menu, the shop and info web pages, purchases, Facebook sign-in and the mute
 * settings through a GameSession, judging results by the log text, PlayerPrefs, cube data and the
 * packets the server received. Private HUD state is reached by reflection. OpenMenu waits for the
 * shop asset and for taps to be taken before tapping the menu button, then until every item has
 * finished its transition. OpenShop launches to a playable cube first. The tests depend on the
 * menu order: item 0 opens the shop, 1 the info page and 3 the log-out question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CubeData;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
	// The HUD menu and counters, the shop and info pages, sign-in and sound, as a player drives them.
	[Collection("Engine")]
	public sealed class MenuShopTests : IDisposable
	{
		readonly GameSession m_game = new GameSession();

		public void Dispose()
		{
			m_game.Dispose();
		}

		static List<HUDToggleElement> MenuItems
		{
			// Reads the private menuItemButtons list from the live HUDScript.me, so each call sees
			// the current buttons.
			get { return (List<HUDToggleElement>)typeof(HUDScript).GetField("menuItemButtons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(HUDScript.me); }
		}

		static bool Settled(HUDElementSuper e)
		{
			// An element counts as settled only with no transition running, so the centre TapOn
			// computes from it is where the element stays.
			return e.m_TransitionPhase == HUDElementSuper.TransitionPhase.None;
		}

		// The newest web view of that kind, as the stand-in shows it.
		int View(string kind)
		{
			// Takes the last match, so the most recently opened view wins; Last throws if the log
			// holds no view of that kind.
			return int.Parse(Regex.Matches(m_game.Log.ToString(), "\\[web (\\d+)\\] " + kind + ":").Last().Groups[1].Value);
		}

		void OpenMenu()
		{
			// Both waits must hold before the tap, because a tap given while the GUI is disabled
			// would not open the menu and the Run would time out.
			m_game.Run("", () => m_game.CubeData.IsShopAvailable(), "the shop asset");
			m_game.Run("", () => !TappingStateManager.Me.IsGuiDisabled, "the menu button to take taps");
			m_game.Run(GameSession.TapOn(HUDScript.menuButton), () => HUDScript.menuIsOn && MenuItems.All(Settled) && Settled(HUDScript.menuButton), "the menu");
		}

		void OpenShop()
		{
			m_game.LaunchToPlayable();
			OpenMenu();
			// A Run keeps stepping frames until the web view is active, so callers can send page
			// messages straight away.
			m_game.Run(GameSession.TapOn(MenuItems[0]), () => m_game.Scene.Game.WebViewActive, "the shop");
		}

		[Fact]
		public void AServerMessageAtRegistrationAsksForAnUpdateAndOpensItsPage()
		{
			// Setting these before Launch makes the server send the message with the registration
			// reply.
			m_game.Server.UpdateMessage = "Please update the game";
			m_game.Server.UpdateUrl = "https://example.com/update";
			m_game.Launch();
			m_game.Run("", () => m_game.Log.ToString().Contains("[dialog] Server message: Please update the game [ok]"), "the message");
			// The predicate is true at once, so this Run only feeds the answer and the one-frame
			// wait.
			m_game.Run("answer yes;wait 1", () => true, "the answer");
			Assert.Contains("[browser] https://example.com/update", m_game.Log.ToString());
		}

		[Fact]
		public void ChainsCountOnTheHudAndLevelUpAtTheServersTapsPerChainAClearedScreenEarnsItsBonusAndTheMenuShowsTheTotal()
		{
			m_game.LaunchToPlayable();
			m_game.Run("tap 360 640", () => m_game.Scene.Game.lodState == LodState.Lod0 && !m_game.Scene.Game.IgnoreInput, "the zoom");
			// The three taps fall on one row at different columns, so each hits its own cubelet
			// and all join one chain.
			m_game.Run("tap 360 640;tap 560 640;tap 160 640", () => ChainingManager.Me.shardsThisChain == 3, "a chain of three");
			m_game.Run("wait 2", () => true, "the counters");
			Assert.Equal(3, HUDScript.curShardsCount.Get());
			Assert.Equal(3, HUDScript.maxShardsCount.Get());
			// A pause past the server's 1 s between taps ends the chain; five taps a chain: the fifth levels up and earns 2.
			m_game.Run("wait 45", () => ChainingManager.Me.shardsThisChain == 0, "the chain's end");
			// Four taps at one shard and a fifth at two give the six shards this chain asserted
			// below.
			m_game.Run("tap 360 840;tap 360 440;tap 560 840;tap 160 840;tap 560 440;wait 2", () => true, "the chain");
			Assert.Equal(2, ChainingManager.Me.CurrentLevel);
			Assert.Equal(6, ChainingManager.Me.shardsThisChain);
			// The others take what is left in view: the screen is cleared, and the nine shards earn the server's bonus of 2 each.
			ViewData view = m_game.Scene.View;
			// The cleared rectangle reaches 8 cells beyond the view on every side, so the whole
			// screen empties whatever cell the view starts on.
			m_game.Server.Clear(view.iFaceIndex, view.localBLCol - 8, view.localBLRow - 8, view.cols + 16, view.rows + 16);
			m_game.Run("", () => m_game.Server.Packets.Any(p => p.StartsWith("CSB1 ") && p.EndsWith(" cleared 8 bonus 18 shards 27")), "the bonus at the server");
			// The menu opened over the cube shows the shard total till a cube tap.
			OpenMenu();
			// 127 is a new player's 100 plus the 27 the packet reports, which is 3 + 6 + 18.
			Assert.Equal(127, m_game.CubeData.NetShards);
			Assert.Equal(m_game.CubeData.NetShards, HUDScript.shardCount.Get());
			m_game.Run("tap 360 640", () => !HUDScript.menuIsOn && MenuItems.All(Settled), "the menu to close");
		}

		[Fact]
		public void ShopAndInfoButtonsOpenTheirPagesBackOrClosingReturnsToTheCubeAndThenBackAsksToQuit()
		{
			OpenShop();
			// The shop page opens with setUpShop given the player's 100 starting shards.
			Assert.Matches("\\[web \\d+\\] shop: file://.*/local_shop_data/shop.html", m_game.Log.ToString());
			Assert.Contains("js: setUpShop(100,", m_game.Log.ToString());
			// The view number is kept so the log can later show that exact view closed.
			int view = View("shop");
			m_game.Run("back", () => !m_game.Scene.Game.WebViewActive && GameManager.WhiteoutAlpha() == 0f, "the cube again");
			Assert.Contains("[web " + view + "] closed", m_game.Log.ToString());
			m_game.Run(GameSession.TapOn(MenuItems[1]), () => m_game.Scene.Game.WebViewActive, "the info page");
			Assert.Matches("\\[web \\d+\\] shop: file://.*/local_shop_data/info.html", m_game.Log.ToString());
			// The info page opens through the same kind of web view, so View("shop") now returns
			// its number.
			m_game.Run("close " + View("shop"), () => !m_game.Scene.Game.WebViewActive, "the cube again");
			m_game.Run(GameSession.TapOn(MenuItems[0]), () => m_game.Scene.Game.WebViewActive, "the shop again");
			// The info page took view + 1, so reopening the shop gives view + 2.
			Assert.Equal(view + 2, View("shop"));
			Assert.DoesNotContain("[app]", m_game.Log.ToString());
			// No session end time is stored while the player stays in the game.
			Assert.Equal(string.Empty, PlayerPrefs.GetString("SessionEndTime", string.Empty));

			// With nothing on top, Back ends the session (saved for the next start) and asks the phone to quit.
			m_game.Run("back", () => !m_game.Scene.Game.WebViewActive, "the shop closed again");
			// The second Back, with no page left open, is what ends the session.
			m_game.Run("back", () => m_game.Log.ToString().Contains("[app] restart or quit requested"), "the quit");
			Assert.NotEqual(string.Empty, PlayerPrefs.GetString("SessionEndTime", string.Empty));
		}

		[Fact]
		public void BuyingWithShardsSpendsThemAndTellsTheServer()
		{
			OpenShop();
			// Item 1 costs 5 shards, taking 100 to 95, and the page is refreshed with the new
			// balance and inventory.
			m_game.Run("send GameManager BoughtSomething 1", () => m_game.CubeData.NetShards == 95, "the spend");
			Assert.Contains("setUpShop(95, {\"1\":\"3\"}", m_game.Log.ToString());
			m_game.Run("", () => m_game.Server.Packets.Contains("BPO1 option 1 instance 1 shards -5"), "the purchase at the server");
		}

		[Fact]
		public void GoToFromTheShopClosesItAndMovesTheCameraToThatCubelet()
		{
			OpenShop();
			int face = 2, x = 40, y = 50;
			// The target packs as (face * 4096 + y) * 4096 + x; for face 2, x 40, y 50 that is
			// (8192 + 50) * 4096 + 40 = 33759272.
			m_game.Run("send GameManager GoTo " + ((face * 4096 + y) * 4096 + x), () => m_game.Scene.View.iFaceIndex == face && m_game.Scene.Game.lodState == LodState.Lod0 && m_game.Scene.Game.CanProcessInput(), "the move");
			Assert.False(m_game.Scene.Game.WebViewActive);
			(int col, int row) = m_game.Cell(360, 640);
			// A one-cell tolerance allows for the screen centre landing on a neighbouring cubelet.
			Assert.InRange(col, x - 1, x + 1);
			Assert.InRange(row, y - 1, y + 1);
		}

		[Fact]
		public void BuyingWithTooFewShardsSpendsNothing()
		{
			// Three shards are fewer than the 5 that item 1 costs.
			m_game.Server.StartShards = 3;
			OpenShop();
			Assert.Equal(3, m_game.CubeData.NetShards);
			m_game.Run("send GameManager BoughtSomething 1", () => true, "the purchase");
			// Polls are counted and the test waits for one more, so any server round trip has
			// passed before it checks that nothing changed.
			int polls = Regex.Matches(m_game.Log.ToString(), "get_device_meta").Count;
			m_game.Run("", () => Regex.Matches(m_game.Log.ToString(), "get_device_meta").Count > polls, "the next poll");
			Assert.Equal(3, m_game.CubeData.NetShards);
			Assert.Equal("{}", m_game.CubeData.Player.GetInventoryString());
			Assert.DoesNotContain(m_game.Server.Packets, p => p.StartsWith("BPO1"));
		}

		[Fact]
		public void FacebookSignInFromTheMenuThenLogOutBackToAGuestAndInAgainBackToTheAccount()
		{
			m_game.LaunchToPlayable();
			OpenMenu();
			// The sign-in request appears in the log, and the typed login command answers it with
			// a token.
			m_game.Run(GameSession.TapOn(HUDScript.facebookLogin), () => m_game.Log.ToString().Contains("[sign-in] login"), "the sign-in");
			m_game.Run("login tok123", () => m_game.CubeData.RegisteredPlayer() && !m_game.Scene.Game.IgnoreInput, "the Facebook player");
			Assert.Contains("client_registration: user 2 facebook tok123", m_game.Log.ToString());
			Assert.False(m_game.CubeData.Facebook.IsLoggedInAsGuest);
			m_game.Run("wait 1", () => true, "the menu");
			// A negative x offset is what the test takes as the sign-in button having moved aside
			// once signed in.
			Assert.True(HUDScript.facebookLogin.Offset.x < 0f);
			// The Facebook player spends 5 of the account's shards.
			m_game.Run("send GameManager BoughtSomething 1", () => m_game.Server.Packets.Contains("BPO1 option 1 instance 1 shards -5"), "the purchase at the server");

			// Item 3 asks to log out, and answering yes registers a fresh guest with a new
			// player's 100 shards and an empty inventory.
			m_game.Run(GameSession.TapOn(MenuItems[3]), () => m_game.Log.ToString().Contains("[dialog] Log out:"), "the log-out question");
			m_game.Run("answer yes", () => m_game.Log.ToString().Contains("client_registration: user 3 guest") && m_game.CubeData.RegisteredPlayer(), "a guest again");
			Assert.True(m_game.CubeData.Facebook.IsLoggedInAsGuest);
			Assert.False(FacebookUnityPlugin.FacebookPluginIsSessionValid());
			m_game.Run("", () => m_game.CubeData.NetShards == 100 && m_game.CubeData.Player.GetInventoryString() == "{}", "a new player's shards");

			// Signed in again, the player has the account back: its shards and its purchase.
			m_game.Run("", () => !TappingStateManager.Me.IsGuiDisabled, "the menu button to take taps");
			// The menu is left open after the log-out, so the button is tapped to close it before
			// OpenMenu opens it again.
			m_game.Run(GameSession.TapOn(HUDScript.menuButton), () => !HUDScript.menuIsOn && MenuItems.All(Settled) && Settled(HUDScript.menuButton), "the menu to close");
			OpenMenu();
			// The first sign-in's line is still in the log, so the wait is for a second one.
			m_game.Run(GameSession.TapOn(HUDScript.facebookLogin), () => Regex.Matches(m_game.Log.ToString(), "\\[sign-in\\] login").Count == 2, "the sign-in again");
			m_game.Run("login tok123", () => m_game.CubeData.RegisteredPlayer() && m_game.CubeData.NetShards == 95, "the account's shards");
			// The new registration is tied to user 2's account, which brings back its 95 shards
			// and its item.
			Assert.Contains("client_registration: user 4 facebook tok123, account of user 2", m_game.Log.ToString());
			Assert.Equal("{\"1\":\"3\"}", m_game.CubeData.Player.GetInventoryString());
		}

		[Fact]
		public void InviteFriendsAsksToSignInThenSendsTheInvitation()
		{
			OpenShop();
			// Inviting friends asks a guest to sign in first, and the invitation goes out once the
			// token arrives.
			m_game.Run("send GameManager GoToInviteFriends", () => m_game.Log.ToString().Contains("[sign-in] login"), "the sign-in");
			m_game.Run("login tok123", () => m_game.Log.ToString().Contains("[sign-in] invite: "), "the invitation");
		}

		[Fact]
		public void ShopPageMutesAndUnmutesSoundAndMusic()
		{
			m_game.LaunchToPlayable();
			m_game.Run("tap 360 640", () => m_game.Scene.Game.lodState == LodState.Lod0 && !m_game.Scene.Game.IgnoreInput, "the zoom");
			// The sources are captured once, and later assertions check how these same sources
			// changed.
			List<FadingAudioSource> sources = AudioManager.me.AudioSources.Items;
			Assert.Contains(sources, a => a.IsMusic && a.clip.name == "cube_hum_loop_1" && a._audioSource.isPlaying && a._audioSource.volume > 0f);
			OpenMenu();
			m_game.Run(GameSession.TapOn(MenuItems[0]), () => m_game.Scene.Game.WebViewActive, "the shop");
			// The music muted, the hum is silent while a chisel still sounds.
			m_game.Run("send GameManager MuteMusic 0;close " + View("shop"), () => !m_game.Scene.Game.WebViewActive && GameManager.WhiteoutAlpha() == 0f, "the cube again");
			Assert.Equal(1, PlayerPrefs.GetInt("IS_MUSIC_MUTED"));
			// The predicate also waits for the menu to close and settle, so the following asserts
			// see the game after the chisel.
			m_game.Run("tap 360 640", () => ChainingManager.Me.shardsThisChain > 0 && !HUDScript.menuIsOn && MenuItems.All(Settled), "a chisel");
			Assert.All(sources.Where(a => a.IsMusic), a => Assert.True(a.mute && !a._audioSource.isPlaying));
			Assert.Contains(sources, a => !a.mute && a._audioSource.isPlaying && a.clip.name.StartsWith("cubelet_shatter"));
			OpenMenu();
			m_game.Run(GameSession.TapOn(MenuItems[0]), () => m_game.Scene.Game.WebViewActive, "the shop");
			m_game.Run("send GameManager MuteSound 0", () => AudioManager.me.AllMuted, "the mute");
			Assert.Equal(1, PlayerPrefs.GetInt("IS_ALL_MUTED"));
			Assert.All(sources, a => Assert.True(a.mute));
			// Both toggles are sent together, and the wait ends once music is no longer muted,
			// after which both prefs should read 0.
			m_game.Run("send GameManager MuteButtonPressed;send GameManager MuteMusicButtonPressed", () => !AudioManager.me.MusicMuted, "the sound back");
			Assert.Equal(0, PlayerPrefs.GetInt("IS_ALL_MUTED"));
			Assert.Equal(0, PlayerPrefs.GetInt("IS_MUSIC_MUTED"));
			Assert.All(sources, a => Assert.False(a.mute));
			Assert.Contains(sources, a => a.IsMusic && a._audioSource.isPlaying);
		}
	}
}
