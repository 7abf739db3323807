using UnityEngine;

/// <summary>
/// This stores a number of clips that are played randomly on a tap and can optionally fade up or out
/// </summary>
public class HoldingAudioEvent : AudioEvent
{

    public float MinVolume = 1.0f;
	public float MaxVolume = 1.0f;
	
	private bool wasHeldThisFrame = false;
	public bool looping = false;
	public float MinAtDistanceToCube = 0f;
	public float MaxAtDistanceToCube = 0f;
	private float m_currentVolume = 0f;

	private float oneOverScaledMinDistToCube = 0f;
	private float oneOverScaledMaxDistToCube = 0f;
	
	public override FadingAudioSource PlayClip(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
	{
		if (clipLoadingComplete == false) {
			return null;
		}
		// Low-memory devices (level under 5) with no low-end slots play nothing.
		if (GameManager.DeviceMemoryLevel() < 5 && MaxPlayingAtOnceLowEndDevice == 0) {
			return null;	
		}
		
		// Must be set again every frame; LateUpdate clears it and fades the sound out on the first
		// frame it was not held.
		wasHeldThisFrame = true;
		
		return StartPlayingClip();
	}

     public override void BreakHoldingClip ()
    {
		wasHeldThisFrame = false;
	}

    public override void FadeToNewVolume(float fadeTime, float targetFractionOfMaxVol) { }

    public override void ComboLost() { }

    public override void LevelUp() { }

    public override void ResolveToRoot()	
	{
		base.ResolveToRoot();
	}

	public override void OnSizeChanged ()
	{
        // Clamping to at least 0.01 keeps the reciprocals below finite.
        MinAtDistanceToCube = MinAtDistanceToCube < 0.01f? 0.01f : MinAtDistanceToCube;
		MaxAtDistanceToCube = MaxAtDistanceToCube < 0.01f? 0.01f : MaxAtDistanceToCube;
		
		// Distances are scaled to the cube size against 4096. Example: 100 at size 2048 → 50.
		float correctedDistanceToCubeMaxVol = MaxAtDistanceToCube * CubeDataManager.size / 4096f; 
		float correctedDistanceToCubeMinVol = MinAtDistanceToCube * CubeDataManager.size / 4096f; 
		oneOverScaledMaxDistToCube = 1f / correctedDistanceToCubeMaxVol;
		oneOverScaledMinDistToCube = 1f / correctedDistanceToCubeMinVol;
	}

    protected override void LateUpdate ()
	{
		base.LateUpdate ();

		// Change Volume
		if (MinVolume != MaxVolume
			&& MaxAtDistanceToCube != MinAtDistanceToCube
			&& audioManger.viewData.DistanceFromCube > 0.0001f) {
			// Interpolates on the inverse of the camera distance, clamped to 0..1, between the
			// min- and max-volume distances.
			float distScalar = (1f / audioManger.viewData.DistanceFromCube - oneOverScaledMinDistToCube) * (1f / (oneOverScaledMaxDistToCube - oneOverScaledMinDistToCube));
			
			if (distScalar < 0)
			{
				distScalar = 0;
			}
			else if(distScalar > 1)
			{
				distScalar = 1;
			}

			m_currentVolume = (MaxVolume - MinVolume) * distScalar + MinVolume;
			foreach (FadingAudioSource fas in playingAudioSources) {
				fas.SetCurrentMaxVolume (m_currentVolume * audioManger.masterVolume);
			}
		} else {
			m_currentVolume = MaxVolume;
		}

		if (wasHeldThisFrame == false) {
			if (playingAudioSources != null) {
				foreach (FadingAudioSource fas in playingAudioSources) {
					fas.FreeWhenStopped = true;
					// At the end of the sound effect, let it fade slowly
					fas.FadeOut (GameManager.DevicePowerLevel () < 5 ? ForceEndFadeOutTimeLowEndDevice : ForceEndFadeOutTime);
				}
				// Released sources fade on their own after FreeWhenStopped is set; the list is
				// cleared so the next hold starts a new clip.
				playingAudioSources.Clear ();
			}
		} else {

			// Just a check for whether we're trying to play a error sound for whatever reason such as being put on false fo lock camera when changing scens
			if (playingAudioSources != null
                && playingAudioSources.Count == 0) {
				// Still held but nothing playing, so a clip is started again.
				StartPlayingClip();
			}
		}
		wasHeldThisFrame = false;
	}
	
	private FadingAudioSource StartPlayingClip ()
	{
			// Just a check for whether we're trying to play a error sound for whatever reason such as being put on false fo lock camera when changing scens
			if (playingAudioSources != null
                && playingAudioSources.Count == 0) {
			
			// Get an available audio source
			float soonFadeOutTime = GameManager.DevicePowerLevel () < 5 ? ForceEndFadeOutTimeLowEndDevice : ForceEndFadeOutTime;
			
			FadingAudioSource myAudioSource = GetAvailableAudioSource (soonFadeOutTime);
			myAudioSource.SetCurrentMaxVolume (m_currentVolume * audioManger.masterVolume);
			myAudioSource.SetVolumeFraction (1.0f);
			myAudioSource.IsMusic = isMusic;
			audioManger.SetAudioSourceMuteness(myAudioSource);
			myAudioSource.loop = looping;
			myAudioSource.pan = 0f;
			myAudioSource.FreeWhenStopped = false;
			DoPlayClip (myAudioSource, soonFadeOutTime);
			return myAudioSource;
		}
		// While a clip is already playing, the newest one is returned instead of starting another.
		return playingAudioSources.Last.Value;
	}
}
