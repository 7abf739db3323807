/*
 * Looks up a text by the numeric value of its List id, used as a position in the current
 * language's array. SetLanguage only records a request, and CheckForDeliveredLanguage applies and
 * clears it on its next call, so the change lands between frames. Fallback to English happens
 * twice: once per language when the array is chosen, and again per entry in LocalisedString.
 */
using System.Collections.Generic;

/// <summary>
/// The game's own texts by id. SetLanguage asks for a language; CheckForDeliveredLanguage, called
/// every frame, switches to it. A language without its own texts, or a missing text, uses English.
/// </summary>
public static class Strings
{
	/// <summary>
	/// Each member's value indexes the language arrays, so members must stay in the same order as
	/// the english entries; a new member needs a string at the same place.
	/// </summary>
	public enum List
	{
		Welcome1_1,
		Welcome1_2a,
		Welcome1_2n,
		Welcome1_2b,
		Welcome1_3,
		Welcome1_4,
		Welcome1_5,
		Welcome2_1,
		Welcome2_2,
		Tip,
		MultiTaskGestureTip,
		RegistrationError,
		RegistrationErrorDebug,
		LayerClearMessage,
		InvitationMessage,
		LogOut,
		LogOutCheck,
		LogOutNetworkUnreachableCheck,
		RestartRequiredReason,
		ConnectionError,
		ClearScreenMessage,
		AutoChiselLayerChangeTitle,
		AutoChiselLayerChangeNetAdded,
		AutoChiselLayerChangeNetRemoved,
		AutoChiselPurchaseAddTitle,
		AutoChiselPurchaseRemoveTitle,
		AutoChiselPurchaseConfirmNetAdded,
		AutoChiselPurchaseConfirmNetRemoved
	}

	/// <summary>
	/// One entry per List member, 28 in all; entries holding {0} or {1} are format strings that the
	/// caller fills in.
	/// </summary>
	private static readonly string[] english =
	{
		"Welcome to the cube.",
		"You are the",
		"next",
		"player to join.",
		"Everyone taps away at the same cube, one cubelet at a time.",
		"Tap quickly to chain your taps and earn shards.",
		"Tap to start chiselling.",
		"Welcome back.",
		"The cube has changed while you were away.",
		"Tip",
		"Multitasking gestures are on, so four or more fingers may leave the game. You can turn them off in Settings.",
		"Could not register with the server. Please try again later.",
		"<br/>Details:",
		"A layer has been cleared! You receive {0} shards.",
		"Come and chisel the cube with me!",
		"Log out",
		"Do you really want to log out?",
		"There is no network connection. Changes not yet sent will be lost if you log out now. Log out anyway?",
		"The game must restart: ",
		"No network connection. The game will continue when the connection returns.",
		"Screen cleared!",
		"Auto-chisel",
		"Over the last layer the auto-chisel added {0} in total.",
		"Over the last layer the auto-chisel removed {0} in total.",
		"Auto-chisel added",
		"Auto-chisel removed",
		"{0} has been applied to the auto-chisel. It now adds {1} in total on this layer.",
		"{0} has been applied to the auto-chisel. It now removes {1} in total on this layer."
	};

	private static readonly Dictionary<GameManager.GameLanguage, string[]> texts = new Dictionary<GameManager.GameLanguage, string[]>()
	{
		{ GameManager.GameLanguage.English, english }
	};

	/// <summary>
	/// Starting on English lets lookups work before any language has been delivered.
	/// </summary>
	private static string[] current = english;
	/// <summary>
	/// Unknown means no request is pending.
	/// </summary>
	private static GameManager.GameLanguage requested = GameManager.GameLanguage.Unknown;

	public static void SetLanguage(GameManager.GameLanguage language)
	{
		requested = language;
	}

	public static void CheckForDeliveredLanguage()
	{
		if (requested == GameManager.GameLanguage.Unknown)
			return;
		// TryGetValue sets current to null when the language has no entry, so reassigning english
		// here is required, not just tidy.
		if (!texts.TryGetValue(requested, out current))
			current = english;
		// Clearing the request makes later calls do nothing until SetLanguage is called again.
		requested = GameManager.GameLanguage.Unknown;
	}

	public static string LocalisedString(List id)
	{
		int i = (int)id;
		// Falls back one entry at a time: with a 20-entry array, id 25
		// (AutoChiselPurchaseRemoveTitle) is past its end and returns english[25], "Auto-chisel
		// removed"; an empty entry falls back the same way.
		return i < current.Length && !string.IsNullOrEmpty(current[i]) ? current[i] : english[i];
	}
}
