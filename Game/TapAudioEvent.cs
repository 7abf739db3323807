/*
 * Plays one pooled FadingAudioSource per tap, with its loudness set from the camera's distance to
 * the cube and from the current tapping state. PlayClip returns null while clips are still
 * loading, once this frame's budget of new sounds is spent, when the sound would be muted, or on a
 * low-memory device that allows none. Otherwise it fades the source in from silence, using the
 * base class's source lookup and DoPlayClip. LateUpdate maps distance through reciprocals that
 * OnSizeChanged fills in, and they stay zero until it has run.
 */
using UnityEngine;

/// <summary>
/// This stores a number of clips that when tapped
/// One of the clips is played randomly.
/// It can be set to fade down/up depending on the speed of the taps
/// </summary>
public class TapAudioEvent : AudioEvent
{
	public float MinVolume = 1.0f;
	public float MaxVolume = 1.0f;
	public float FractionVolumeDuringSpeedComboing = 1.0f;
	public float FractionVolumeDuringMulitapping = 1.0f;
	public float MultitapFadeInTime = 0f;
	public float NonMultitapFadeInTime = 0f;
	public float MinAtDistanceToCube = 0f;
	public float MaxAtDistanceToCube = 0f;
	public bool Reversed;

	private float m_currentVolume = 0f;
	private float oneOverScaledMinDistToCube = 0f;
	private float oneOverScaledMaxDistToCube= 0f;

	public override FadingAudioSource PlayClip (float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
	{
		if (clipLoadingComplete == false) {
			return null;
		}
		
        // Returning early means no pooled source is taken for a sound that would be silent or over
        // budget.
        if (currentNewSoundsPerFrame >= maxNewSoundsPerFrame || WillBeMuted() || (GameManager.DeviceMemoryLevel() < 5 && MaxPlayingAtOnceLowEndDevice == 0)) {
			return null;
		}
		FadingAudioSource myAudioSource = GetAvailableAudioSource (fadeOutTime);

		myAudioSource.SetCurrentMaxVolume (m_currentVolume * audioManger.masterVolume);
		
		float fractionVolumeMaybeReducedBecauseSpeedComboing = GetVolumeFraction (levellingUp);
        
        // A fromVolFraction of 0 sets the volume to zero first, so every tap fades in from
        // silence. A fadeInTime of -1 falls back to MultitapFadeInTime.
        myAudioSource.FadeToNewVolume((fadeInTime == -1? MultitapFadeInTime : fadeInTime), fractionVolumeMaybeReducedBecauseSpeedComboing, 0);

        myAudioSource.IsMusic = isMusic;
		myAudioSource.IsReversed = Reversed;
        audioManger.SetAudioSourceMuteness(myAudioSource);
        myAudioSource.loop = WillLoop();
		myAudioSource.pan = 0f;

        DoPlayClip(myAudioSource, fadeOutTime);

		return myAudioSource;
	}
	
	public bool WillBeMuted ()
	{
		return audioManger.AllMuted || (isMusic && (audioManger.ExternalMusicIsPlaying || audioManger.MusicMuted));
	}

	public virtual bool WillLoop ()
	{
		return false;
	}
	
	private float GetVolumeFraction (bool levellingUp = false)
	{
		float fractionVolumeMaybeReducedBecauseSpeedComboing = 1f;
		
		// find out if we want it quiet when 'spamming'
		if (TappingStateManager.Me.IsSpamming()) {
			fractionVolumeMaybeReducedBecauseSpeedComboing = FractionVolumeDuringMulitapping;
		} 
		
		// quieter during speed comboing, keeping whichever fraction is lower
		if (FractionVolumeDuringSpeedComboing != 1f && TappingStateManager.Me.IsSpeedComboing()) {
			// Keeps the quieter fraction: a spamming fraction of 0.5 and a speed-combo fraction of
			// 0.3 give 0.3.
			fractionVolumeMaybeReducedBecauseSpeedComboing = (fractionVolumeMaybeReducedBecauseSpeedComboing < FractionVolumeDuringSpeedComboing? fractionVolumeMaybeReducedBecauseSpeedComboing : FractionVolumeDuringSpeedComboing);
        }

		return fractionVolumeMaybeReducedBecauseSpeedComboing;
	}

	public override void OnSizeChanged ()
	{
	    // The 0.01 floor keeps the reciprocals below finite.
	    MinAtDistanceToCube = MinAtDistanceToCube < 0.01f? 0.01f : MinAtDistanceToCube;
		MaxAtDistanceToCube = MaxAtDistanceToCube < 0.01f? 0.01f : MaxAtDistanceToCube;
		
		// Distances scale with the cube size over 4096, so a size of 2048 halves them.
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
		    && audioManger.viewData.DistanceFromCube > 0.0001f
		   ) {
			// Interpolates on inverse distance. With scaled distances of 1 (min) and 0.25 (max), a
			// camera distance of 0.5 gives (2-1)/(4-1) = 1/3.
			float distScalar = (1f / audioManger.viewData.DistanceFromCube - oneOverScaledMinDistToCube) * (1f / (oneOverScaledMaxDistToCube - oneOverScaledMinDistToCube));

			if (distScalar < 0) {
				distScalar = 0;
			} else if (distScalar > 1) {
				distScalar = 1;
			}
			m_currentVolume = (MaxVolume - MinVolume) * distScalar + MinVolume;
			// Already-playing sources take the new peak volume every frame.
			foreach (FadingAudioSource fas in playingAudioSources) {
				fas.SetCurrentMaxVolume (m_currentVolume * audioManger.masterVolume);
			}
		} else {
			// Without a usable range or distance, the volume stays at MaxVolume.
			m_currentVolume = MaxVolume;
		}
	}
	
	public override void FadeToNewVolume (float fadeTime, float targetFractionOfMaxVol)
	{
		
	}
	
	public override void ComboLost ()
	{
	}

	public override void LevelUp ()
	{
	}
	
	public override void ResolveToRoot ()
	{
		base.ResolveToRoot ();
	}
}
