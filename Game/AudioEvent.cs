/*
 * Base MonoBehaviour for one named sound category. It fills SoundClipKeyGroups, either from the
 * inspector or through LoadSoundClips, which branches on SOUNDNAME. It picks a clip from the group
 * matching the AudioManager's current group key and plays it on a FadingAudioSource borrowed from
 * the manager's pool. GetAvailableAudioSource lends a source and tracks it in playingAudioSources;
 * it moves displaced sources to forceFadingOutSounds, and AudioSourceFinished hands each one back
 * to the pool when it stops. OnEnable must run before the other methods, because it sets
 * audioManger and the device-dependent limits they all read.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public abstract class AudioEvent : MonoBehaviour {
	/// <summary>
	/// Selects the branch in LoadSoundClips and switches on the special handling for "Ambient
	/// Tapping" and "Drip", which load their clips only once layer information arrives.
	/// </summary>
	public string SOUNDNAME;
	
	public GameEventType TapEvent;
	
	/// <summary>
	/// OnEnable copies this, or the low-end value below when DeviceMemoryLevel is under 5, into
	/// maxSoundsPlayingAtOnce.
	/// </summary>
	public int MaxPlayingAtOnce = 3;
	public int MaxPlayingAtOnceLowEndDevice = 1;
	
	public int maxNewSoundsPerFrame = 3;

	/// <summary>
	/// OnEnable copies one of these two into maxSoundsFadingOut, choosing the low-end one when
	/// DevicePowerLevel is under 5.
	/// </summary>
	public int maxSoundsFadingOutHighEnd = 3;
	public int maxSoundsFadingOutLowEnd = 3;
			
	/// <summary>
	/// Indexed by group key; each group holds the clips for that key plus the index permutation
	/// that Shuffle works through.
	/// </summary>
	public AudioClipGroup[] SoundClipKeyGroups;
	
	// Shuffle memory
	protected Dictionary<int, int> shuffleIndices = new Dictionary<int, int>();
	
	/// <summary>
	/// RANDOM plays each clip once per shuffled pass, SEQUENTIAL cycles in order, and
	/// SEQUENTIALTHENRANDOM plays one ordered pass before switching to shuffling.
	/// </summary>
	public MultiClipPlayType MultipleClipPlayType;
	
	/// <summary>
	/// OnEnable copies one of these into forceFadeOutTime, which is used whenever a caller passes
	/// -1 as the fade-out time.
	/// </summary>
	public float ForceEndFadeOutTime;
	public float ForceEndFadeOutTimeLowEndDevice;
	/// <summary>
	/// When true, DoPlayClip never touches the source's pitch.
	/// </summary>
	public bool lowMemoryIgnorePitchShift;
	
	public float BaseSemiTonePitchShift;
	public int MaxSemiTonesPitchShift;
	
	/// <summary>
	/// When true, only group 0 is used, GetMaxGroupKey reports -1 and LoadSoundClips builds a
	/// single group.
	/// </summary>
	public bool independantFromKeyGroups;
	public bool forceNoChangeIfLowEnd;
	
	public bool isMusic;
	
	/// <summary>
	/// When true, OnEnable and LoadAndSetupNewClips fill SoundClipKeyGroups through LoadSoundClips
	/// instead of keeping the inspector's groups.
	/// </summary>
	public bool clipsLoadedByScript;
	protected bool clipLoadingComplete;

	/// <summary>
	/// Incremented by each DoPlayClip and zeroed in LateUpdate, so it counts the clips started
	/// during the current frame.
	/// </summary>
	protected int currentNewSoundsPerFrame;
	
	protected int maxSoundsFadingOut;
	
	protected AudioManager audioManger;
		
	// Playing sources
	protected LinkedList<FadingAudioSource> playingAudioSources = new LinkedList<FadingAudioSource>();
	/// <summary>
	/// Sources displaced while still sounding; AddFirst puts the newest at the front, so Last is
	/// always the oldest.
	/// </summary>
	protected LinkedList<FadingAudioSource> forceFadingOutSounds = new LinkedList<FadingAudioSource>();

	protected int asIndex;
	/// <summary>
	/// Counts how much of the ordered pass SEQUENTIALTHENRANDOM has played; ResolveToRoot resets
	/// it.
	/// </summary>
	protected int clipsPlayedinSequence;
	protected int maxSoundsPlayingAtOnce;

	protected float forceFadeOutTime;
				
	protected float lastTapTime;
	
	/// <summary>
	/// Name of the clip currently loaded for "Ambient Tapping" or "Drip", compared against a fresh
	/// name to decide whether a reload is needed.
	/// </summary>
	private string clipname = string.Empty;
	
	public enum MultiClipPlayType {
		RANDOM,
		SEQUENTIAL,
		SEQUENTIALTHENRANDOM
	}
	
	public abstract FadingAudioSource PlayClip(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false);
	
	public abstract void FadeToNewVolume(float fadeTime, float targetFractionOfMaxVol);
	
	public abstract void ComboLost();
	
	public abstract void LevelUp();
	
	/// <summary>
	/// One generator shared by all instances, used for the pitch jitter and for Shuffle.
	/// </summary>
	protected static System.Random rnd = new System.Random();
				
	/// <summary>
	/// Returns the highest usable group key, or -1 in three cases where the key must not change:
	/// the event ignores key groups, the device is low-memory with forceNoChangeIfLowEnd set, or no
	/// sounds may play at all.
	/// </summary>
	public int GetMaxGroupKey() {
		if (independantFromKeyGroups) {
			return -1;
		}
		
		if (forceNoChangeIfLowEnd && GameManager.DeviceMemoryLevel() < 5) {
			return -1;
		}
		
		if (maxSoundsPlayingAtOnce == 0) {
			return -1;
		}
		
		return SoundClipKeyGroups.Length - 1;
	}
	
	public virtual void KeyShift(float fadeInTime = 0, float fadeOutTime = 0, bool levellingUp = false) {}

	public virtual void BreakHoldingClip() {
	}
	
	public virtual void OnSizeChanged() {}
	
	/// <summary>
	/// Returns to the start of every key's cycle: the sequential pass restarts and each stored
	/// shuffle position becomes -1, so the next pick begins a fresh pass.
	/// </summary>
	public virtual void ResolveToRoot() {		
		if (MultipleClipPlayType == MultiClipPlayType.SEQUENTIALTHENRANDOM) {
			ResetAudioClipIndexes();
			clipsPlayedinSequence = 0;
		}

		ResetSuffleIndexes();
	}
	
	/// <summary>
	/// Sets the pitch, picks the next clip for the active group key, saves the advanced position in
	/// shuffleIndices and starts playback; the source should come from GetAvailableAudioSource.
	/// </summary>
	protected virtual void DoPlayClip(FadingAudioSource audioSource, float fadeOutTime = -1) {
		
		if (lowMemoryIgnorePitchShift == false) {
			// The pitch check also runs when only the source's pitch differs from 1, so a reused
			// source with both shifts at zero is reset to exactly 1.
			if (MaxSemiTonesPitchShift != 0 || BaseSemiTonePitchShift != 0 || audioSource.pitch != 1) {
				// The semitone counts are squared, so with MaxSemiTonesPitchShift 2 the step is
				// 0.16666² ≈ 0.0278 and the random pitch falls within 1 ± 0.0278, plus the base
				// step.
				float maxPitchStep = MaxSemiTonesPitchShift * 0.08333f * MaxSemiTonesPitchShift * 0.08333f;
				float basePitchStep = BaseSemiTonePitchShift * 0.08333f * BaseSemiTonePitchShift * 0.08333f;
	
				// Squaring drops the sign, so the base step gets its sign back here; a base of -2
				// lowers the pitch by about 0.0278.
				basePitchStep *= BaseSemiTonePitchShift < 0 ? -1 : 1;
				
				audioSource.pitch = ((GetRandomFloat() - 0.5f) * maxPitchStep * 2) + 1 + basePitchStep;
			} 
		}
		
		int shuffleIndex = -1;
		
		// Low-memory devices with forceNoChangeIfLowEnd, and events independent of key groups,
		// always read group 0, matching the single group that LoadSoundClips builds for them.
		int index = (independantFromKeyGroups ? 0 : audioManger.CurrentGroupKey);
		index = ((forceNoChangeIfLowEnd && GameManager.DeviceMemoryLevel() < 5) ? 0 : index);

		// A key seen for the first time starts at -1, meaning a fresh shuffle pass or sequence
		// position 0.
		if (shuffleIndices.ContainsKey(index)) {
			shuffleIndex = shuffleIndices[index];
		}
		
		int chosenClip = -1;
		
		switch (MultipleClipPlayType) {
		case MultiClipPlayType.SEQUENTIALTHENRANDOM:
			// With 4 clips, the first 4 plays go through SEQUENTIAL and leave shuffleIndex at 3;
			// from then on RANDOM continues with n = 3, which is the same as a fresh pass.
			if (SoundClipKeyGroups[index].Length != clipsPlayedinSequence) {
				clipsPlayedinSequence++;
				goto case MultiClipPlayType.SEQUENTIAL;
			}
			else {
				goto case MultiClipPlayType.RANDOM;
			}
		case MultiClipPlayType.RANDOM:
			// Shuffle returns a clip index drawn from the group's permutation; playback uses that
			// index, not the position inside the permutation.
			chosenClip = Shuffle(SoundClipKeyGroups[index].audioClipIndexes, rnd, ref shuffleIndex);
			audioSource.clip = SoundClipKeyGroups[index].audioClips[chosenClip];
			break;
		case MultiClipPlayType.SEQUENTIAL:
			// Starting from -1, this yields 0, 1, … Length-1 and then wraps to 0.
			shuffleIndex = (shuffleIndex+1) % SoundClipKeyGroups[index].Length;
			audioSource.clip = SoundClipKeyGroups[index][shuffleIndex];
			break;
		}

		// The position is stored for this key only, so every group key keeps its own place in its
		// cycle.
		shuffleIndices[index] = shuffleIndex;
			
		audioSource.Play();
		
		currentNewSoundsPerFrame++;
	}
		
	// Fade out any currently playing tap sounds (if allowed)
	protected FadingAudioSource GetAvailableAudioSource(float fadeOutTime = -1) {
		FadingAudioSource audioSource;
		
		if (playingAudioSources.Count >= maxSoundsPlayingAtOnce) {
			// When there is room in the fading list, the oldest playing source fades out, and a
			// new pooled source, subscribed for its stop event, plays the new clip.
			if (forceFadingOutSounds.Count < maxSoundsFadingOut) {
				float endFadeTime = (fadeOutTime == -1) ? forceFadeOutTime : fadeOutTime;
				
				playingAudioSources.Last.Value.FadeOut(endFadeTime);
	
				forceFadingOutSounds.AddFirst(playingAudioSources.Last.Value);

				playingAudioSources.RemoveLast();
				
				audioSource = audioManger.AudioSources.GetFreeItem();
				
				audioSource.OnStoppedPlaying += this.AudioSourceFinished;
			}
			else if (forceFadingOutSounds.Count > 0) {
				audioSource = forceFadingOutSounds.Last.Value;
				forceFadingOutSounds.RemoveLast();
				
				float endFadeTime = (fadeOutTime == -1) ? forceFadeOutTime : fadeOutTime;
				
				playingAudioSources.Last.Value.FadeOut(endFadeTime);
				
				forceFadingOutSounds.AddFirst(playingAudioSources.Last.Value);
				playingAudioSources.RemoveLast();
			}
			else {
				// With no fading slots at all (maxSoundsFadingOut is 0), the oldest playing source
				// is cut off and reused directly, without any fade.
				audioSource = playingAudioSources.Last.Value;
				playingAudioSources.RemoveLast();
			}
		}
		else {
			audioSource = audioManger.AudioSources.GetFreeItem();
			
			audioSource.OnStoppedPlaying += this.AudioSourceFinished;
		}
		
		playingAudioSources.AddFirst(audioSource);
		
		audioSource.FreeWhenStopped = true;
		
		return audioSource;
	}	
	
	// This method handles the situation when an audio source has STOPPED playing (its OnStoppedPlaying event has been raised).
	protected void AudioSourceFinished(FadingAudioSource audioSource) {
		audioSource.OnStoppedPlaying -= this.AudioSourceFinished;
		
		playingAudioSources.Remove(audioSource);
		forceFadingOutSounds.Remove(audioSource);
		
		audioManger.AudioSources.FlagFreeItem(audioSource);
	}
	
	// this callback is for waiting until true chunk info is back 
	public void LastLayerInfoReceived() {
		if (SOUNDNAME == "Ambient Tapping" || SOUNDNAME == "Drip") {
			this.OnLayerChanged();
		} 
	}
	
	/// <summary>
	/// Runs only after OnLayerChanged clears clipLoadingComplete. Clearing shuffleIndices is needed
	/// because the new groups may have different lengths. "Ambient Tapping" restarts playback
	/// whether or not loading succeeded.
	/// </summary>
	private void LoadAndSetupNewClips() {
		if (!clipLoadingComplete) {
			bool loadedNewClips = true;
			if (clipsLoadedByScript) {
				loadedNewClips = LoadSoundClips();
			}
			
			if (loadedNewClips) {
				ResetAudioClipIndexes();
				shuffleIndices.Clear();
			
				clipLoadingComplete = true;
			}
						
			if (SOUNDNAME == "Ambient Tapping") {
				this.PlayClip();
			}
		}
	}
		
	/// <summary>
	/// The audio manager comes from the parent object, so this component must sit under an
	/// AudioManager. The fade and fade-count limits follow the power level, while the playing limit
	/// follows the memory level.
	/// </summary>
	protected virtual void OnEnable () {
		audioManger = transform.parent.GetComponent<AudioManager>();

		forceFadeOutTime = (GameManager.DevicePowerLevel() < 5) ? ForceEndFadeOutTimeLowEndDevice : ForceEndFadeOutTime;
		maxSoundsFadingOut = (GameManager.DevicePowerLevel() < 5) ? maxSoundsFadingOutLowEnd : maxSoundsFadingOutHighEnd;
							
		maxSoundsPlayingAtOnce = GameManager.DeviceMemoryLevel() < 5 ? MaxPlayingAtOnceLowEndDevice : MaxPlayingAtOnce;

		if (SOUNDNAME != "Ambient Tapping" && SOUNDNAME != "Drip") { // ambient sound uses the havingToBeWaitedOnCallback
			bool loadedNewClips = true;
			
			if (clipsLoadedByScript) {
				loadedNewClips = LoadSoundClips();
			}
			
			// If LoadSoundClips returns false, clipLoadingComplete stays false and the
			// permutations are left as they were.
			if (loadedNewClips) {
				ResetAudioClipIndexes();
				
				clipLoadingComplete = true;
			}	
		}
	}
		
	/// <summary>
	/// Rebuilds each group's permutation as the identity, 0 to Length-1, which Shuffle then
	/// scrambles in place.
	/// </summary>
	private void ResetAudioClipIndexes() {
		foreach (AudioClipGroup group in SoundClipKeyGroups) {
			group.audioClipIndexes = new int[group.Length];
					
			for (int i = 0; i < group.Length; i++) {
				group.audioClipIndexes[i] = i;
			}
		}
	}
	
	private void ResetSuffleIndexes() {
		// Only keys below the manager's MaxGroupKeys that already have an entry are reset; keys
		// with no entry already behave as -1.
		for (int i = 0; i < audioManger.MaxGroupKeys; i++) {
			if (shuffleIndices.ContainsKey(i)) {
				shuffleIndices[i] = -1;
			}
		}
	}
	
	/// <summary>
	/// Gives subclasses their first OnSizeChanged call once the object starts.
	/// </summary>
	protected void Start() {
		this.OnSizeChanged();
	}
	
	protected virtual void LateUpdate() {
		currentNewSoundsPerFrame = 0;
	}
	
	/// <summary>
	/// Upper bound is exclusive, as with System.Random.Next.
	/// </summary>
	private static int GetRandom(int min, int max) {
		return rnd.Next(min, max);
	}
	
	private static float GetRandomFloat() {
		return (float)rnd.NextDouble();
	}
		
	/// <summary>
	/// Runs one step of an in-place Fisher–Yates shuffle, one item per call. With 3 entries and
	/// shuffleIndex -1, it picks k in 0..2, swaps that entry into slot 2, returns it and leaves
	/// shuffleIndex at 1. The next calls choose from 0..1 and then 0, reaching -1, so each entry
	/// comes out once per pass before a new pass begins.
	/// </summary>
	private static T Shuffle<T>(T[] source, System.Random rng, ref int shuffleIndex) {
		int n;
		
		if (shuffleIndex == -1) {
			n = shuffleIndex = source.Length - 1;
		}
		else {
			n =	shuffleIndex;
		}
		
		shuffleIndex = n;
		
		int k = rng.Next(shuffleIndex + 1);
		T value = source[k];
		source[k] = source[shuffleIndex];
		source[shuffleIndex] = value;
		shuffleIndex--;
		
		return value;		
	}
		
	/// <summary>
	/// Works out how many layers remain, e.g. size 100 and lastLayer 40 give (100 - 40) / 2 = 30,
	/// which maps to "water_slosh" or "ambientdripMono_0". The groups are torn down and reloaded
	/// only if that name differs from the loaded one.
	/// </summary>
	public void OnLayerChanged() {
		bool reloadClips = false;
		int levels = (CubeDataManager.size - GameManager.Me.lastLayer) / 2;
		
		string newClipName = String.Empty;
		
		if (SOUNDNAME == "Ambient Tapping") {
			newClipName = GetAmbientClipName(levels);
			
			if (newClipName != clipname) {
				reloadClips = true;
			}
		}
		
		if (SOUNDNAME == "Drip") {
			
			int clipSize = 0;
			newClipName = GetDripClipName(levels, out clipSize);
			
			if (newClipName != clipname) {
				reloadClips = true;
			}
		}
		
		if (reloadClips) {
			// Clearing this flag lets LoadAndSetupNewClips run again.
			clipLoadingComplete = false;
			
			//stop any playing clips safely as well as clearing out the sources
			while (playingAudioSources.Count > 0) {
				FadingAudioSource s = playingAudioSources.Last.Value;
				playingAudioSources.RemoveLast();
				if (s != null) {
					// The handler is removed before the source is freed, so a later stop event
					// cannot remove it from these lists or free it a second time.
					s.OnStoppedPlaying -= this.AudioSourceFinished;
					audioManger.AudioSources.FlagFreeItem(s);
				}
			}
			
			while (forceFadingOutSounds.Count > 0) {
				FadingAudioSource s = forceFadingOutSounds.Last.Value;
				forceFadingOutSounds.RemoveLast();
				if (s != null) {
					s.OnStoppedPlaying -= this.AudioSourceFinished;
					audioManger.AudioSources.FlagFreeItem(s);
				}
			}	
			
			// Frees the old clips' memory before LoadSoundClips replaces the groups.
			for(int i = 0; i < SoundClipKeyGroups.Length; i++) {
				for(int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
					Resources.UnloadAsset(SoundClipKeyGroups[i].audioClips[j]);
				}
			}
			
			LoadAndSetupNewClips();
		}
	}
	
	/// <summary>
	/// Maps remaining layers to a clip name by descending thresholds; for example 48 gives "rain"
	/// and 10 or fewer gives "heartbeat_fast". Layers 0 and 1 always use the default loop.
	/// </summary>
	private string GetAmbientClipName(int layersToEnd) {
		string retVal = String.Empty;
		
		if (layersToEnd > 50 || GameManager.Me.lastLayer == 0 || GameManager.Me.lastLayer == 1) {
			retVal = "ambient_tapping_loop";
		}
		else if (layersToEnd > 47) {
			retVal = "rain";
		}
		else if (layersToEnd > 44) {
			retVal = "crickets";
		}
		else if (layersToEnd > 40) {
			retVal = "phone_ring";
		}
		else if (layersToEnd > 36) {
			retVal = "nature";
		}
		else if (layersToEnd > 31) {
			retVal = "train_tracks";
		}
		else if (layersToEnd > 26) {
			retVal = "water_slosh";
		}
		else if (layersToEnd > 20) {
			retVal = "digging";
		}
		else if (layersToEnd > 10) {
			retVal = "heartbeat_slow";
		}
		else {
			retVal = "heartbeat_fast";
		}
		
		return retVal;
		
	}
	
	/// <summary>
	/// Same threshold scheme; size is the number of numbered files to load, with 1 to size appended
	/// to the name in LoadSoundClips.
	/// </summary>
	private string GetDripClipName(int layersToEnd, out int size) {
		string retVal = String.Empty;
		
		if (layersToEnd > 50 || GameManager.Me.lastLayer == 0 || GameManager.Me.lastLayer == 1) {
			retVal = "ambientdripMono_0";
			size = 9;
		}
		else if (layersToEnd > 47) {
			retVal = "thunder_spot_0";
			size = 3;
		}
		else if (layersToEnd > 20) {
			retVal = "ambientdripMono_0";
			size = 9;
		}
		else if (layersToEnd > 10) {
			retVal = "muffled_voices_0";
			size = 5;
		}
		else {
			retVal = "evteto_voice_0";
			size = 7;
		}
		
		return retVal;
	}
	
	/// <summary>
	/// Rebuilds SoundClipKeyGroups for SOUNDNAME with 1 group when the key must not change,
	/// otherwise 4. It returns false when no sounds may play, or when the ambient or drip name is
	/// unchanged, so callers keep the existing groups. Names not listed in the switch leave the
	/// inspector's groups as they are and return true.
	/// </summary>
	protected bool LoadSoundClips() {
		int levels;
		int maxGroupKey = (independantFromKeyGroups || (forceNoChangeIfLowEnd && GameManager.DeviceMemoryLevel() < 5)) ? 1 : 4;
			
		if (maxSoundsPlayingAtOnce == 0) {
			return false;
		}
		
		string humLoopsDirec = "HumLoops";
		string humSupportLoopsDirec = "HumSupportLoops";
		
		switch (SOUNDNAME) {
			case "Hum loops":
				// One looping clip per group; low-memory devices load the LowEnd variant.
				SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
				
				for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
					if (GameManager.DeviceMemoryLevel() < 5) {//low ram
						SoundClipKeyGroups[i] = new AudioClipGroup();
						SoundClipKeyGroups[i].audioClips = new AudioClip[(1)];
						
						for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
							SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + (humLoopsDirec + "/LowEnd/cube_hum_loop_" + (i + 1) + "_with_tapping"));
						}
						
					}
					else {
						SoundClipKeyGroups[i] = new AudioClipGroup();
						SoundClipKeyGroups[i].audioClips = new AudioClip[(1)];
						
						for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
							SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + (humLoopsDirec + "/cube_hum_loop_" + (i + 1)));
						}
					}
					
				}

				break;
			case "Ambient Tapping":
				levels = (CubeDataManager.size - GameManager.Me.lastLayer) / 2;
				
				string tryClip = GetAmbientClipName(levels);
				
				// Loading happens only for a new name; clipname is updated here, which is what
				// OnLayerChanged compares against.
				if (tryClip != clipname) {
					clipname = tryClip;
					
					SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
				
					for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
							SoundClipKeyGroups[i] = new AudioClipGroup();
							SoundClipKeyGroups[i].audioClips = new AudioClip[(1)];
							
							for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
								SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "AmbientTappingClips/" + clipname);
							}
					}
				}
				else {
					return false;
				}
				break;
			case "Hum support loops":
				// Four clips per group; some groups repeat a file, which makes that loop more
				// likely to be picked. With a single group, only the i == 0 set is built.
				SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];

				for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
					
					SoundClipKeyGroups[i] = new AudioClipGroup();
					SoundClipKeyGroups[i].audioClips = new AudioClip[4];					
					
					int y = 0;
					if (i == 0) {
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_1a"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_1b"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_1c_1d_2c"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_1c_1d_2c"));
					}
					else if (i == 1) {
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_2a"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_2b_3a"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_1c_1d_2c"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_2d_3c"));
					}
					else if (i == 2) {
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_2b_3a"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_3b_3d"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_2d_3c"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_3b_3d"));
					}
					else if (i == 3) {
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_4a_4b"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_4a_4b"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_4c"));
						SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + (humSupportLoopsDirec + "/cube_hum_support_loop_4d"));

					}
				}

				break;
		case "Drip":
			levels = (CubeDataManager.size - GameManager.Me.lastLayer) / 2;
			
			int newDripClipCount = 0;
			
			string tryDripClip = GetDripClipName(levels, out newDripClipCount);
			
			if (tryDripClip != clipname) {
				clipname = tryDripClip;
					
				SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
			
				for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
						SoundClipKeyGroups[i] = new AudioClipGroup();
						// Every group gets the same newDripClipCount files, numbered from 1.
						SoundClipKeyGroups[i].audioClips = new AudioClip[(newDripClipCount)];
						
						for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
							SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "Drips/" + clipname + (j+1));
						}
				}
			}
			else {
				return false;
			}
			break;
		case "Combo Hit":
			SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
			
			for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
					SoundClipKeyGroups[i] = new AudioClipGroup();
					if(GameManager.DeviceMemoryLevel() < 5) {
						// Low-memory devices load 4 chopped clips per group instead of 8.
						SoundClipKeyGroups[i].audioClips = new AudioClip[(4)];
						for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
							SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "ComboHitHum/" + "LowEnd/combo_hit_hum_chop_" + (j+1));
						}
					}
					else {
						SoundClipKeyGroups[i].audioClips = new AudioClip[(8)];
						for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
							SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "ComboHitHum/" + "combo_hit_hum_" + (j+1));
						}
					}
			}
			break;
		case "shatter cracks":
		case "Big Chisel Shatters":
		case "Other player shatters":
			SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
				
			for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
				SoundClipKeyGroups[i] = new AudioClipGroup();
				if(GameManager.DeviceMemoryLevel() < 5) {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(5)];
					
					for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
						SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "ShatterCracks/LowEnd/cubelet_shatter_summed_0" + (j+1));
					}
				}
				else {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(5)];
					
					for (int j = 0; j < SoundClipKeyGroups[i].audioClips.Length; j++) {
						// The third slot loads file 06 instead of 03, so the files are 01, 02, 06,
						// 04 and 05.
						SoundClipKeyGroups[i].audioClips[j] = (AudioClip)Resources.Load("Audio/" + "ShatterCracks/cubelet_shatter_crack_0" + (j+1==3?6:j+1));
					}
				}
			}
			break;
		case "Big Chisel Echos":
		case "Echos":	
			// Echo groups have fixed sizes of 6, 6, 7 and 6, and several files are shared between
			// keys.
			SoundClipKeyGroups = new AudioClipGroup[maxGroupKey];
			
			for (int i = 0; i < SoundClipKeyGroups.Length; i++) {
				SoundClipKeyGroups[i] = new AudioClipGroup();

				int y = 0;
				if (i == 0) {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(6)];

					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1e_3f");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1f_2a_3a");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1c_2c_3c_4b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1a_4f");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1d");
				}
				else if (i == 1) {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(6)];

					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2e");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2b_4e");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2d");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1f_2a_3a");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1c_2c_3c_4b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2f_3d");
				}
				else if (i == 2) {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(7)];

					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1e_3f");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1f_2a_3a");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_3d");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_3b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1c_2c_3c_4b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2f_3d");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_3e_4c");
				}
				else if (i == 3) {
					SoundClipKeyGroups[i].audioClips = new AudioClip[(6)];

					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_2b_4e");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_4a");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_4d");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1c_2c_3c_4b");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_1a_4f");
					SoundClipKeyGroups[i].audioClips[y++] = (AudioClip)Resources.Load("Audio/" + "Echos/cubelet_echo_3e_4c");
				}
			}

			break;
		}
		
		return true;
	}
}
