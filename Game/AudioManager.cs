using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// This stores all the AudioClips and when asked plays one after using a random one from the array.
/// It also handles the basic effects setting up for the AudioSource.
/// </summary>
public class AudioManager : MonoBehaviour
{

	// Use this for when we want to be able to access the AudioManager from any derived class, much like AudioSource
	public static AudioManager me;
	// The viewData object
	public ViewData viewData;

	public GameObject AudioSourcePrefab;
	public AudioEvent[] AudioEvents;

	public enum KeyChangeOrder { RANDOM, SEQUENTIAL, SEQUENTIALTHENRANDOM }

	public KeyChangeOrder keyChangeOrder;
	// Does not allow key changes more frequently than this
	public float MinTimeBetweenKeyShifts = 10f;
	// Does not allow key changes for this long after resolving to root
	public float MinTimeKeyShiftsAfterResolve = 40f;
	// Will only resolve this far after last change, unless if returns back to beginning of "combos"
	public float TimeToResolveAfterLastTap = 20f;
	// Cannot change supporting chords, groups, sound patterns more frequently than this
	public float MinTimeBetweenSupportNoteChanges = 0.5f;
	public float ResolveFadeTime = 3.0f;
	public float ComboLostFadeOutTime = 1.0f;
	public float ComboAchievedFadeTime = 1.0f;
	public float ComboAchievedFadeBackTime = 2.0f;
	// Stores and re-uses audio sources
	protected Pool<FadingAudioSource> audioSources;

	public float masterVolume = 1.0f;
	
	// Various bools
	private bool pendingResolve = false;
	private bool comboLost = true;
	private float lastCubeTap = -50f;
	private float lastKeyShiftTime = -50f;
	private float lastResolveTime = -50f;
	private float lastSupportChangeTime = -50f;

	private int currentGroupKey;
	public bool ExternalMusicIsPlaying {
		get {
			return externalMusicIsPlaying;
		}
	}
	public bool AllMuted {
		get {
			return allMuted;
		}
	}
	public bool MusicMuted {
		get {
			return musicMuted;
		}
	}
	public bool ComboLost {
		get {
			return comboLost;
		}
	}
	public bool PendingResove {
		get {
			return pendingResolve;
		}
	}

	// What level of chords, harmonies, chains, etc, we are currently listening to
	public int CurrentGroupKey {
		get {
			return currentGroupKey;
		}
	}

	public int MaxGroupKeys {
		get {
			return maxGroupKey;
		}
	}
	public Pool<FadingAudioSource> AudioSources {
		get {
			return audioSources;
		}
		set {
			audioSources = value;
		}
	}
	private int maxGroupKey;
	private bool allMuted;
	private bool musicMuted;

	// Helper variables for deterministic key changes
	private int rootKeyChangesInSequence = 0;
	private int[] groupKeyArray;
	private static System.Random rnd = new System.Random();

	// Is true when Spotify, iPMP, or other music player is playing
	protected bool externalMusicIsPlaying = false;

	/// <summary>
	/// Changes the factor of key sensitivity, otherwise known as chains or levels we are listeing to sound sounds off of.  This has the effect of changing the dissonant to consonant ratio in cube tapping.
	/// </summary>
	public void ChangeGroupKey ()
	{	
		// Key changes are skipped entirely while the player is spamming taps, and support-note
		// changes are rate-limited so rapid level-ups cannot retrigger every AudioEvent within
		// half a second.
		if (!TappingStateManager.Me.IsSpamming () && Time.realtimeSinceStartup - lastSupportChangeTime > MinTimeBetweenSupportNoteChanges) { 
			// The key itself moves only if both gaps have passed; otherwise the AudioEvents below
			// still get a KeyShift at the current key.
			if (Time.realtimeSinceStartup - lastKeyShiftTime > MinTimeBetweenKeyShifts
                && Time.realtimeSinceStartup - lastResolveTime > MinTimeKeyShiftsAfterResolve) {
				switch (keyChangeOrder) {
				case KeyChangeOrder.RANDOM:
					currentGroupKey = GetRandomDiffTolast<int> (groupKeyArray, rnd);
					break;
				case KeyChangeOrder.SEQUENTIALTHENRANDOM:
					// Walks the keys in order once per resolve (maxGroupKey + 1 steps, e.g.
					// 0→1→2→3→0 for four keys), then switches to random picks until ResolveToRoot
					// resets the count.
					if (rootKeyChangesInSequence != maxGroupKey + 1) {
						// Wraps back to 0 after the highest key, so with maxGroupKey 3 the key
						// after 3 is 0.
						currentGroupKey = (currentGroupKey + 1) % (maxGroupKey + 1);
						rootKeyChangesInSequence++;
					} else {
						currentGroupKey = GetRandomDiffTolast<int> (groupKeyArray, rnd);
					}
					break;
				case KeyChangeOrder.SEQUENTIAL:
                    currentGroupKey = (currentGroupKey + 1) % (maxGroupKey + 1);
					break;
				}
				lastKeyShiftTime = Time.realtimeSinceStartup;
			}
			foreach (AudioEvent ae in AudioEvents) {
				// Negative fade times are passed to KeyShift for every event whether or not the
				// key actually moved.
				ae.KeyShift (-1f, -1f, true);
			}
			lastSupportChangeTime = Time.realtimeSinceStartup;			
		}
	}

	/// <summary>
	/// Plays an audio clip back.
	/// </summary>
	/// <param name="type">Object.</param>
	public List<FadingAudioSource> SoundEventOccurredReturnAudioSources(GameEventType type){
		List<FadingAudioSource> audioClips = new List<FadingAudioSource>();
		// Runs before any clip plays so the resolve timer in Update counts from this tap.
		SetLastCubeTapTime(type);
		// Must run before ChangeKeyIfRequired: a COMBOLOST sets pendingResolve only if the combo
		// was not already lost, and LEVELUP later clears both flags.
		DetermineIfComboLost(type);
		
		// Play regular sound if there is one
		foreach (AudioEvent ae in AudioEvents) {
			if (ae.TapEvent == type) {
				audioClips.Add(ae.PlayClip ());
			}
		}
		
		// Change key if this event requires it
		ChangeKeyIfRequired (type);
		
		return audioClips;
	}
	
	public void BreakHoldingSoundEvent (GameEventType type){
		foreach (AudioEvent ae in AudioEvents) {
			if(ae.TapEvent == type){
				ae.BreakHoldingClip ();
			}
		}
	}

	public void LastLayerInfoReceived(){
		foreach(AudioEvent ae in AudioEvents){
			ae.LastLayerInfoReceived();
		}
	}

	public void SoundEventOccurred (GameEventType type)
	{
		SetLastCubeTapTime (type);
		DetermineIfComboLost (type);

		// Play regular sound if there is one
		foreach (AudioEvent ae in AudioEvents) {
			if (ae.TapEvent == type) {
				ae.PlayClip ();
			}
		}

		// Change key if this event requires it
		ChangeKeyIfRequired (type);
	}
	
	private void SetLastCubeTapTime (GameEventType type)
	{
		if (type == GameEventType.CubeTap || type == GameEventType.CUBE_TAP_BIG_CHISEL || type == GameEventType.MISS) {
			// MISS passes the outer check but never updates the tap time, so misses do not delay
			// resolving to root.
			if (type == GameEventType.CubeTap
                || type == GameEventType.CUBE_TAP_BIG_CHISEL)
            {
				lastCubeTap = Time.realtimeSinceStartup;
			}
		}
	}
	
	private void DetermineIfComboLost (GameEventType type)
	{
		if (type == GameEventType.COMBOLOST) {
			// A resolve is queued only on the first combo loss after a level-up; repeated losses
			// leave pendingResolve as it was.
			pendingResolve = pendingResolve || !comboLost;
			comboLost = true;
			foreach (AudioEvent ae in AudioEvents) {
				ae.ComboLost ();
			}
		}
	}
	
	// This handles changing what sounds are active when a player taps a combolength that allows levelling up
	private void ChangeKeyIfRequired (GameEventType type)
	{
		if (type == GameEventType.LEVELUP) {
			// Levelling up cancels any queued resolve, so the key stays up while the player keeps
			// comboing.
			comboLost = false;
			pendingResolve = false;
			ChangeGroupKey ();
			foreach (AudioEvent ae in AudioEvents) {
				ae.LevelUp ();
			}
		}
	}

	public void OnSizeChanged ()
	{
		if (AudioEvents != null) {
			for (int i = 0; i < AudioEvents.Length; i++) {
				// Layer change is signalled before size change for each event, in inspector order.
				AudioEvents [i].OnLayerChanged ();
				AudioEvents [i].OnSizeChanged ();
			}
		}
	}

	// Every frame we need to see if we must resolve to the root sound
	private void Update ()
	{
		// Resolves only after the combo is lost and no cube tap for TimeToResolveAfterLastTap
		// seconds (20 by default).
		if (pendingResolve && comboLost && (Time.realtimeSinceStartup - lastCubeTap > TimeToResolveAfterLastTap)) {
			pendingResolve = false;
			currentGroupKey = 0;
			foreach (AudioEvent ae in AudioEvents) {
				ae.ResolveToRoot ();
				// ResolveToRoot here restarts the sequential walk and the post-resolve lockout
				// used by ChangeGroupKey.
				ResolveToRoot ();
				ae.KeyShift (ResolveFadeTime, ResolveFadeTime, false);
			}
		}

		// Music mute follows the external player; flipping the flag and reapplying muteness to
		// every pooled source keeps them in step.
		if (UIBinding.UIIsMusicPlaying () != externalMusicIsPlaying) {
			externalMusicIsPlaying = !externalMusicIsPlaying;
			foreach (AudioEvent ae in AudioEvents) {
				SetAllAudioSourceMuteness ();
			}
		}

	}

	private void ResolveToRoot ()
	{
		rootKeyChangesInSequence = 0;
		lastResolveTime = Time.realtimeSinceStartup;
	}

	// Below this is helper functions and OnDestroy and Set Ups
	private void OnDestroy ()
	{
		if (AudioEvents != null) {
			for (int i = 0; i < AudioEvents.Length; i++) {
				Destroy (AudioEvents [i]);
			}
		}
		if (audioSources != null) {
			audioSources.Clear ();
		}
	}

	private void OnEnable ()
	{
		// The static reference points at the most recently enabled instance.
		me = this;
		if (audioSources == null) {
			// Pool factory: new sources are parented under this object, reset, and given the
			// current mute state before first use.
			audioSources = new Pool<FadingAudioSource> (() => {
                var src = ((GameObject)Instantiate(AudioSourcePrefab));
                src.transform.parent = transform;
                var fas = src.GetComponent<FadingAudioSource>();
				fas.ReInit ();
				SetAudioSourceMuteness (fas);
				return fas;
			}, audSource => {
				Destroy (audSource);	
			});
		}

		// Find maxGroupKey
		int maxKeyInAudioEvent = 0;
		foreach (AudioEvent ae in AudioEvents) {
			// maxGroupKey ends as the largest key reported by any event; an event reporting -1 has
			// no group keys.
			maxKeyInAudioEvent = ae.GetMaxGroupKey ();
			if (maxKeyInAudioEvent > maxGroupKey) {
				maxGroupKey = maxKeyInAudioEvent;
			}
		}

		// LIGHTTEST
		// CAREFUL: AudioEvents are iterated in the order they were put in the inspector
		// If we have a group there, managed by multiple AudioEvents...they'll have to be in order
		// LIGHT
		// Vocal Harm
		// Perc Bass
		// Arp
		// Rhy
		// HEAVY

		foreach (AudioEvent ae in AudioEvents) {
			maxKeyInAudioEvent = ae.GetMaxGroupKey ();
			if (maxKeyInAudioEvent != -1 && maxKeyInAudioEvent < maxGroupKey) {
				// THIS AUDIO EVENT IS MISSING GROUP KEYS
				// MAKE SURE YOU DON'T HAVE GAPS IN YOUR GROUP KEYS
			}
		}
		// Holds the keys 0..maxGroupKey; GetRandomDiffTolast reorders it in place, so its order
		// changes over time.
		groupKeyArray = new int[maxGroupKey + 1];
		for (int i = maxGroupKey; i >= 0; i--) {
			groupKeyArray [i] = i;
		}

		// A missing PlayerPrefs key reads as 0, so sound starts unmuted on first launch.
		MuteAll (PlayerPrefs.GetInt ("IS_ALL_MUTED") == 1);
		MuteMusic (PlayerPrefs.GetInt ("IS_MUSIC_MUTED") == 1);

        // Every one of these events is routed to SoundEventOccurred and must be removed again in
        // OnDisable to avoid duplicate handlers.
        ChainingManager.OnLevelUp += SoundEventOccurred;
		ChainingManager.OnCubeMissed += SoundEventOccurred;
		ChainingManager.OnComboLost += SoundEventOccurred;
		GameManager.OnGameLoad += SoundEventOccurred;
		GameManager.OnLeavingLod1OrLaunch += SoundEventOccurred;
		HUDScript.OnMenuBeingHeld += SoundEventOccurred;
	}

  private void OnDisable ()
  {
    ChainingManager.OnLevelUp -= SoundEventOccurred;
    ChainingManager.OnCubeMissed -= SoundEventOccurred;
    ChainingManager.OnComboLost -= SoundEventOccurred;
    GameManager.OnGameLoad -= SoundEventOccurred;
    GameManager.OnLeavingLod1OrLaunch -= SoundEventOccurred;
    HUDScript.OnMenuBeingHeld -= SoundEventOccurred;
  }
		

	/// <summary>
	/// Picks from every slot except the last, then swaps the pick into the last slot, so the same
	/// value never comes twice in a row. Example: [0,1,2,3], pick index 1 → [0,3,2,1], returns 1,
	/// and 1 is excluded next time.
	/// </summary>
	private static T GetRandomDiffTolast<T> (T[] source, System.Random rng)
	{
		//starting fromt the end, so that we can find our selectedItem from the same place (could be index or length)
		int randomIndex = rng.Next (source.Length-1);
		T selectedItem = source [randomIndex];
		//Replace the value in the random-selected with the last
		source [randomIndex] = source [source.Length - 1];
		//Replace the last value with the selected
		source [source.Length - 1] = selectedItem;
		//return selected value (last item)
		return selectedItem;
	}

	public void MuteAll (bool mute)
	{
		allMuted = mute;
		PlayerPrefs.SetInt("IS_ALL_MUTED", mute ? 1 : 0);
		SetAllAudioSourceMuteness ();
	}
	
	public void MuteMusic (bool mute)
	{
		musicMuted = mute;
		PlayerPrefs.SetInt("IS_MUSIC_MUTED", mute ? 1 : 0);
		SetAllAudioSourceMuteness ();
	}
	
	public void MuteAllExceptWhiteout ()
	{
		if (audioSources != null) {
			for (int i = 0; i < audioSources.Items.Count; i++) {
				// Only sources whose clip is named "whiteout_01" are left untouched.
				if (audioSources.Items [i].clip.name != "whiteout_01") {
					SetAudioSourceMuteness (audioSources.Items [i]);
				}
			}
		}
	}

	/// <summary>
	/// Sets the mute of audio sources currently playing, including  when: all muted is true, music is playing (from Music Player), music is muted, is controller of bg music & game is over, etc.
	/// </summary>
	private void SetAllAudioSourceMuteness ()
	{
		if (audioSources != null) {
			for (int i = 0; i < audioSources.Items.Count; i++) {
				SetAudioSourceMuteness (audioSources.Items [i]);
			}
		}
	}

	/// <summary>
	/// Sets whether this FadingAudioSource will mute.
	/// </summary>
	/// <param name="fas">Fas.</param>
	public void SetAudioSourceMuteness (FadingAudioSource fas)
	{
		// All-mute wins; music is also muted by an external player or the music setting; any
		// source is muted once the game-over is processed.
		fas.mute = AllMuted || (fas.IsMusic && (ExternalMusicIsPlaying || MusicMuted) || GameManager.Me.GameOverProcessed);
	}
}
