using UnityEngine;
using System;

/// <summary>
/// This stores a sound effect that we can Play and Fade out.
/// After we Fade it out, we can Reinit it and Play it again at different requested volumes
/// </summary>
public class FadingAudioSource : MonoBehaviour
{
	public AudioSource _audioSource;
	// How loud the sound is (0...this)
    private float myVolume;

    // How loud the sound assigned to this source is.
    public float volume { get { return _audioSource.volume; } }

	// How loud we should be at this exact time once we've reached the final volume we wanted
	private float currentMaxVolume;
	private float currentActualVolume;
    // If fading out we want to stop it once it reaches 0
    private bool stopWhenFadedOut = false;
    // need to allow stop to fire if we stay at zero volume after fading to zero
    private bool oneFrameAtZeroVol = false;

	// Whether this sound is the application's music
	private bool isMusic = false;
    private bool isReversed = false;
    /// <summary>
    /// Shows whether is Playing or Not.  When is Playing, the audio source is playing the audio.
    /// </summary>
    private bool isPlaying = false;
    private bool isWaitingToPlayWhenUnMuted = false;

    public bool flaggedAsFree = false;
    private bool myMute;
    private Func<float> pitchShiftDelegate;
    private Func<float> volumeDelegate;
    public event Action<FadingAudioSource> OnStoppedPlaying;
    
    /// <summary>
    /// Determines whether this instance can mute; and sets so or not.
    /// </summary>
    /// <value><c>true</c> if mute; otherwise, <c>false</c>.</value>
    public bool mute
    {
        get
        {
            return _audioSource.mute;
        }
        set
        {
            // Muting a playing source stops it and remembers to restart it on unmute, rather than
            // letting it play silently.
            _audioSource.mute = value;
            myMute = value;
            if(myMute && _audioSource.isPlaying){
                _audioSource.Stop();
                isWaitingToPlayWhenUnMuted = true;
            }else if(isWaitingToPlayWhenUnMuted)
            {
                _audioSource.Play();
                isWaitingToPlayWhenUnMuted = 	false;
            }
        }
    }
    /// <summary>
    /// Determines whether this instance can loop.
    /// </summary>
    /// <value><c>true</c> if loop; otherwise, <c>false</c>.</value>
    public bool loop
    {
        get
        {
            return _audioSource.loop;
        }
        set
        {
            _audioSource.loop = value;
        }
    }
    /// <summary>
    /// Gets or sets the pitch.
    /// </summary>
    /// <value>The pitch.</value>
    public float pitch
    {
        get
        {
            return _audioSource.pitch;
        }
        set
        {
            _audioSource.pitch = value;
        }
    }
    /// <summary>
    /// Gets or sets the pan, only works in 2D?
    /// </summary>
    /// <value>The pan.</value>
    public float pan
    {
        get
        {
            return _audioSource.pan;
        }
        set
        {
            _audioSource.pan = value;
        }
    }
    /// <summary>
    /// Gets or sets the clip.
    /// </summary>
    /// <value>The clip.</value>
    public AudioClip clip
    {
        get
        {
            return _audioSource.clip;
        }
        set
        {
            _audioSource.clip = value;
        }
    }
    private bool freeWhenStopped = true;
    /// <summary>
    /// Gets or sets whether to free when the clip has stopped playing.
    /// </summary>
    /// <value><c>true</c> if free when stopped; otherwise, <c>false</c>.</value>
    public bool FreeWhenStopped{
        get{return freeWhenStopped;}
        set{freeWhenStopped = value;}
    }
    /// <summary>
    /// Gets or sets whether is music.
    /// </summary>
    /// <value>
    /// <c>true</c> if is music; otherwise, <c>false</c>.
    /// </value>
    public bool IsMusic
    {
        get
        {
            return isMusic;
        }
        set
        {
            isMusic = value;
        }
    }
    /// <summary>
    /// Gets or sets whether is reversed.
    /// </summary>
    /// <value>
    /// <c>true</c> if is reversed; otherwise, <c>false</c>.
    /// </value>
    public bool IsReversed
    {
        get
        {
            return isReversed;
        }
        set
        {
            isReversed = value;
        }
    }

	// Resets all values in this object
    /// <summary>
    /// Resets all values.
    /// </summary>
	public void ReInit ()
	{
        stopWhenFadedOut = false;
        freeWhenStopped = true;
        fadeEndTime = -1f;
        fadeStartTime = -1f;
        targetVolFraction = 1f;
        oneFrameAtZeroVol = false;
		isMusic = false;
		flaggedAsFree = false;
	}
    /// <summary>
    /// Plays the sound, at the set volume if FadeToNewVolume was called.
    /// </summary>
    public void Play ()
    {
        if (isReversed) 
		{
			// Reversed playback starts at the final sample with pitch -1 so the clip plays
			// backwards.
			_audioSource.timeSamples = audio.clip.samples - 1;
			_audioSource.pitch = -1f;
		}
		else
		{
            _audioSource.timeSamples = 0;
        }
        stopWhenFadedOut = false;
        fadeEndTime = 0;
        fadeStartTime= 0;
        _audioSource.Play ();
		// Need this to check for when deciding to mute
        if (myMute)
        {
            _audioSource.Stop();
            isPlaying = true;
            isWaitingToPlayWhenUnMuted = true;
        }
		flaggedAsFree = false;
		_audioSource.mute = myMute;
        pitchShiftDelegate = null;
        volumeDelegate = null;
        // The pitch set here becomes the base that any pitch-shift delegate multiplies each frame.
        basePitch = _audioSource.pitch;
	}
    /// <summary>
    /// Fades out.
    /// </summary>
    /// <param name="fadeOutTime">Fade out time.</param>
    public void FadeOut (float fadeOutTime)
    {
        FadeToNewVolume(fadeOutTime, 0);
        stopWhenFadedOut = true;
    }
	private float fadeStartTime = -1;
	private float fadeEndTime = -1;
    private float targetVolFraction = 1;
    public void FadeToNewVolume (float fadeTime, float targetFraction, float fromVolFraction = -1)
    {
        // -1 means fade from the current volume; any other value first jumps to that fraction of
        // currentMaxVolume.
        if (fromVolFraction != -1)
        {
            _audioSource.volume = currentMaxVolume * fromVolFraction;
        }
        currentActualVolume = _audioSource.volume;
        fadeStartTime = Time.realtimeSinceStartup;
        fadeEndTime = Time.realtimeSinceStartup + fadeTime;
        targetVolFraction = targetFraction;
	}
    /// <summary>
    /// Ends all volume fades.
    /// </summary>
    public void EndAllFades()
    {
        // Makes the fade length zero, so the next LateUpdate applies the target volume at once.
        fadeEndTime = fadeStartTime;
    }
    /// <summary>
    /// Sets the volume fraction.
    /// </summary>
    /// <param name="volumeFraction">Volume fraction.</param>
    public void SetVolumeFraction (float volumeFraction)
    {
        targetVolFraction = volumeFraction;
    }
    /// <summary>
    /// Sets the current max volume.
    /// </summary>
    /// <param name="vol">Vol.</param>
    public void SetCurrentMaxVolume (float vol)
    {
        currentMaxVolume = vol;
    }

	/// <summary>
	/// Frees this audio source so that it can be used again by the AudioManager
	/// </summary>
	/// <param name="force">If set to <c>true</c> force.</param>
	public void StoppedPlaying (bool force = false)
	{
		// Frees only when someone listens and FreeWhenStopped is set, or when forced.
		if (OnStoppedPlaying != null && freeWhenStopped || force) {
            if (_audioSource != null) {
                _audioSource.pitch = 1;
            }
			isReversed = false;
			flaggedAsFree = true;
            isPlaying = false;
			if (OnStoppedPlaying != null) {
				OnStoppedPlaying (this);
			}
		}
	}

    private float basePitch = 1f;
    private void LateUpdate()
    {
        if(flaggedAsFree)
        {
            return;
        }

        // A non-looping clip held back by mute is freed instead of being replayed later.
        if (!_audioSource.loop
            && isWaitingToPlayWhenUnMuted)
	    {
			isWaitingToPlayWhenUnMuted = false;
	        StoppedPlaying(false);
		}

        if (pitchShiftDelegate != null)
        {
            _audioSource.pitch =  basePitch * pitchShiftDelegate();
        }

        if (!isPlaying && _audioSource.isPlaying)
        {
            isPlaying = true;
        }
        else if (isPlaying
            && Application.isPlaying
            && hasfocus
            && !_audioSource.isPlaying
            && !isWaitingToPlayWhenUnMuted)
        {
            StoppedPlaying(false);
        }
        
        if(_audioSource.isPlaying
            || isWaitingToPlayWhenUnMuted)
        {
            if(fadeEndTime-fadeStartTime >= 0)
            {
                if(fadeEndTime <= Time.realtimeSinceStartup)
				{
                    // The fade has ended: hold at targetVolFraction × currentMaxVolume, scaled by
                    // the volume delegate if one is set.
                    _audioSource.volume = targetVolFraction * currentMaxVolume * (volumeDelegate != null ? volumeDelegate.Invoke() : 1);
					if(_audioSource.volume == 0)
					{
						// Stops only after a second frame at zero, giving one frame for the volume
						// to settle before the source is freed.
						if(stopWhenFadedOut && oneFrameAtZeroVol)
						{
							if(_audioSource.isPlaying)
							{
								_audioSource.Stop();
                                
							}
							if(isWaitingToPlayWhenUnMuted)
							{
								isWaitingToPlayWhenUnMuted = false;
							}
						}
                        oneFrameAtZeroVol = true;
					}
                    else
                    {
                        oneFrameAtZeroVol = false;
                    }
				}
                else
                {
                    // Linear fade from the starting volume to the target. Example: start 0, target
                    // 1 × 0.8, halfway through → 0.4.
                    _audioSource.volume = (currentActualVolume + (((currentMaxVolume * targetVolFraction) - currentActualVolume) * ((Time.realtimeSinceStartup - fadeStartTime) / (fadeEndTime - fadeStartTime)))) * (volumeDelegate != null ? volumeDelegate.Invoke() : 1);
                    oneFrameAtZeroVol = false;
                }
            }
			else
			{
				_audioSource.volume = currentMaxVolume * targetVolFraction * (volumeDelegate != null ? volumeDelegate.Invoke() : 1);
                oneFrameAtZeroVol = false;
			}
		}
	}

    private bool hasfocus = true;
    private void OnApplicationFocus(bool focus)
    {
        hasfocus = focus;
    }

    public void SetPitchShiftDelegate(Func<float> del)
    {
        pitchShiftDelegate = del;
    }
    
    public void RemovePitchShiftDelegate()
    {
        pitchShiftDelegate = null;
    }

    public void SetVolumeDelegate(Func<float> del)
    {
        volumeDelegate = del;
    }
    /// <summary>
    /// Removes the volume delegate.
    /// </summary>
    public void RemoveVolumeDelegate()
    {
        volumeDelegate = null;
    }
} // FadingAudioSource
