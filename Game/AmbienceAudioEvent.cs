/*
 * Plays a looping, centred ambience clip whose loudness follows both the combo state and the
 * camera's distance from the cube. KeyShift and PlayClip start a source at a volume fraction
 * chosen from the combo flags, and ComboLost and LevelUp later re-fade every playing source.
 * LateUpdate sets each source's maximum volume every frame, interpolated between MinVolume and
 * MaxVolume by inverse distance. When that volume drops below minVolToPlay the sources fade out
 * without being freed, and looping ones restart once it rises again. OnSizeChanged fills in the
 * cached reciprocal distances that the interpolation uses; until it runs, both are zero.
 */
using UnityEngine;
using System.Collections;

public class AmbienceAudioEvent : AudioEvent
{
    public enum CurveType
    {
        LINEAR = 0
    }

    public CurveType VolumeCurveType;
    public float FadeInTime;
    public float MinVolume = 1;
    public float MaxVolume = 1;
    /// <summary>
    /// Distances at which MinVolume and MaxVolume apply; OnSizeChanged scales them by
    /// CubeDataManager.size / 4096 before they are used.
    /// </summary>
    public float MinAtDistanceToCube;
    public float MaxAtDistanceToCube = 1;
    /// <summary>
    /// Fractions of the maximum volume picked by GetVolumeFraction from the combo state; ComboLost
    /// and LevelUpVolRoutine fade to them as well.
    /// </summary>
    public float FractionVolumeResovedToRoot;
    public float FractionVolumeNoCombo;
    public float FractionVolumePostCombo;
    public float FractionVolumeComboAcheived;
    /// <summary>
    /// When set, Update fades every playing source out at once while GameManager.Me is in Lod0.
    /// </summary>
    public bool StopWhenInLod0;

    /// <summary>
    /// Reciprocals of the scaled distances, cached by OnSizeChanged so LateUpdate can interpolate
    /// in 1/distance without dividing each frame.
    /// </summary>
    float oneOverScaledMinDistToCube;
    float oneOverScaledMaxDistToCube;

    /// <summary>
    /// Set while the sources are faded out for being quieter than minVolToPlay; the panning
    /// subclass reads it to skip starting new clips.
    /// </summary>
    protected bool stoppedDueToVolNotLoudEnough;
    protected float minVolToPlay = 0.05f;

    public override void KeyShift(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
    {
        if (!independantFromKeyGroups)
        {
            if (!forceNoChangeIfLowEnd || GameManager.DeviceMemoryLevel() > 5)
            {
                // Only an explicit 0 is swapped for the defaults here; the default -1 passes
                // through, and PlayClip then replaces a fade-in of -1 with FadeInTime.
                fadeInTime = fadeInTime == 0 ? FadeInTime : fadeInTime;
                fadeOutTime = fadeOutTime == 0 ? ForceEndFadeOutTime : fadeOutTime;
                PlayClip(fadeInTime, fadeOutTime, levellingUp);
            }
        }
    }

    public override FadingAudioSource PlayClip(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
    {
        if (!clipLoadingComplete)
        {
            return null;
        }

        // Returns null when this frame's quota of new sounds is used up, or on a device with
        // memory level below 5 whose low-end cap is 0.
        if (currentNewSoundsPerFrame >= maxNewSoundsPerFrame || (GameManager.DeviceMemoryLevel() < 5 && MaxPlayingAtOnceLowEndDevice == 0))
        {
            return null;
        }

        FadingAudioSource source = GetAvailableAudioSource(fadeOutTime);
        float volumeFraction = GetVolumeFraction(levellingUp);
        // The source fades to the combo-based fraction, then is set to loop centred before
        // muteness and playback are applied.
        source.FadeToNewVolume(fadeInTime == -1 ? FadeInTime : fadeInTime, volumeFraction, 0);
        source.loop = true;
        source.pan = 0;
        source.IsMusic = isMusic;
        audioManger.SetAudioSourceMuteness(source);
        DoPlayClip(source, fadeOutTime);
        return source;
    }

    /// <summary>
    /// Combo lost with a resolve pending gives FractionVolumeNoCombo, combo lost with none pending
    /// gives FractionVolumeResovedToRoot, and combo held gives FractionVolumePostCombo; levellingUp
    /// overrides all three with FractionVolumeComboAcheived.
    /// </summary>
    float GetVolumeFraction(bool levellingUp = false)
    {
        float fraction;
        if (audioManger.ComboLost)
        {
            if (audioManger.PendingResove)
            {
                fraction = FractionVolumeNoCombo;
            }
            else
            {
                fraction = FractionVolumeResovedToRoot;
            }
        }
        else
        {
            fraction = FractionVolumePostCombo;
        }

        if (levellingUp)
        {
            fraction = FractionVolumeComboAcheived;
        }

        return fraction;
    }

    public override void FadeToNewVolume(float fadeTime, float targetFractionOfMaxVol)
    {
        foreach (FadingAudioSource source in playingAudioSources)
        {
            source.FadeToNewVolume(fadeTime, targetFractionOfMaxVol, -1);
        }
    }

    public override void ComboLost()
    {
        // Stops any level-up rise still in progress before fading every source to the no-combo
        // level.
        StopCoroutine("LevelUpVolRoutine");
        FadeToNewVolume(audioManger.ComboLostFadeOutTime, FractionVolumeNoCombo);
    }

    public override void LevelUp()
    {
        // Restarting the coroutine by name means a repeated level-up restarts the rise and fall
        // instead of running several at once.
        StopCoroutine("LevelUpVolRoutine");
        StartCoroutine("LevelUpVolRoutine");
    }

    public override void ResolveToRoot()
    {
        base.ResolveToRoot();
    }

    public override void OnSizeChanged()
    {
        // Clamping both distances to at least 0.01 keeps the reciprocals finite. Example:
        // MaxAtDistanceToCube 1 with size 2048 scales to 0.5, giving a reciprocal of 2.
        MinAtDistanceToCube = MinAtDistanceToCube < 0.01f ? 0.01f : MinAtDistanceToCube;
        MaxAtDistanceToCube = MaxAtDistanceToCube < 0.01f ? 0.01f : MaxAtDistanceToCube;

        float scaledMaxDistToCube = MaxAtDistanceToCube * CubeDataManager.size / 4096f;
        float scaledMinDistToCube = MinAtDistanceToCube * CubeDataManager.size / 4096f;

        oneOverScaledMaxDistToCube = 1f / scaledMaxDistToCube;
        oneOverScaledMinDistToCube = 1f / scaledMinDistToCube;
    }

    void CubeHitEventOccurred(GameEventType type)
    {
    }

    IEnumerator LevelUpVolRoutine()
    {
        FadeToNewVolume(audioManger.ComboAchievedFadeTime, FractionVolumeComboAcheived);
        // Waits the full rise time, then fades back to the post-combo level unless the combo was
        // lost in the meantime.
        yield return new WaitForSeconds(audioManger.ComboAchievedFadeTime);

        if (!audioManger.ComboLost)
        {
            FadeToNewVolume(audioManger.ComboAchievedFadeBackTime, FractionVolumePostCombo);
        }
    }

    void Update()
    {
        if (StopWhenInLod0 && GameManager.Me.lodState == LodState.Lod0)
        {
            foreach (FadingAudioSource source in playingAudioSources)
            {
                source.FadeOut(0);
            }
        }
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        // With no view data, or a distance of exactly zero, every source's maximum is zeroed and
        // interpolation is skipped, which also avoids dividing by zero.
        if (audioManger.viewData == null || audioManger.viewData.DistanceFromCube == 0)
        {
            foreach (FadingAudioSource source in playingAudioSources)
            {
                source.SetCurrentMaxVolume(0);
            }
            return;
        }

        // Interpolates only when both the volume range and the distance range are non-degenerate;
        // otherwise the else branch holds every source at MaxVolume.
        if (MinVolume != MaxVolume && MaxAtDistanceToCube != MinAtDistanceToCube && audioManger.viewData.DistanceFromCube > 0.0001f)
        {
            // t places 1/distance between the two cached reciprocals: 0 at the scaled min
            // distance, 1 at the scaled max. Example: scaled min 1, max 2, distance 1.5 gives
            // (0.667 - 1) / (0.5 - 1) = 0.667.
            float t = (1f / audioManger.viewData.DistanceFromCube - oneOverScaledMinDistToCube) * (1f / (oneOverScaledMaxDistToCube - oneOverScaledMinDistToCube));
            if (t < 0)
            {
                t = 0;
            }
            else if (t > 1)
            {
                t = 1;
            }

            // Example: MinVolume 0, MaxVolume 1 and t 0.667 give a volume of 0.667.
            float volume = (MaxVolume - MinVolume) * t + MinVolume;

            // The flag makes this a one-shot transition, so the sources fade out once when the
            // volume first falls below minVolToPlay rather than every frame.
            if (volume < minVolToPlay && !stoppedDueToVolNotLoudEnough)
            {
                foreach (FadingAudioSource source in playingAudioSources)
                {
                    source.FreeWhenStopped = false;
                    source.FadeOut(forceFadeOutTime);
                }
                stoppedDueToVolNotLoudEnough = true;
            }
            else if (stoppedDueToVolNotLoudEnough && volume > minVolToPlay)
            {
                foreach (FadingAudioSource source in playingAudioSources)
                {
                    source.FreeWhenStopped = true;
                    if (source.loop)
                    {
                        float volumeFraction = GetVolumeFraction(false);
                        source.FadeToNewVolume(FadeInTime, volumeFraction, 0);
                        source.Play();
                    }
                }
                stoppedDueToVolNotLoudEnough = false;
            }

            // Skipped while faded out, so the maximum is not pushed onto silenced sources;
            // otherwise it is scaled by the manager's master volume.
            if (!stoppedDueToVolNotLoudEnough)
            {
                foreach (FadingAudioSource source in playingAudioSources)
                {
                    source.SetCurrentMaxVolume(volume * audioManger.masterVolume);
                }
            }
        }
        else
        {
            foreach (FadingAudioSource source in playingAudioSources)
            {
                source.SetCurrentMaxVolume(MaxVolume * audioManger.masterVolume);
            }
        }
    }

    protected override void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable pairs the static event registration with
        // this component's enabled state.
        ToolManager.OnCubeTapped += CubeHitEventOccurred;
        base.OnEnable();
    }

    protected void OnDisable()
    {
        ToolManager.OnCubeTapped -= CubeHitEventOccurred;
    }
}
