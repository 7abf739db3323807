/*
 * Plays one-shot ambience clips at random stereo pans, starting a new one after a random interval
 * between minTimeBetweenSoundChange and maxTimeBetweenSoundChange. It inherits the parent's
 * distance-based volume and its low-volume flag. KeyShift, ComboLost and LevelUp are overridden
 * with empty bodies, so they have no effect here.
 */
using UnityEngine;
using System.Collections;

public class AmbientPanningAudioEvent : AmbienceAudioEvent
{
    public float minTimeBetweenSoundChange;
    public float maxTimeBetweenSoundChange;

    float lastSoundChangeTime;
    float timeToChange;

    public override FadingAudioSource PlayClip(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
    {
        if (!clipLoadingComplete)
        {
            return null;
        }

        if (currentNewSoundsPerFrame >= maxNewSoundsPerFrame || (GameManager.DeviceMemoryLevel() < 5 && MaxPlayingAtOnceLowEndDevice == 0))
        {
            return null;
        }

        FadingAudioSource source = GetAvailableAudioSource(fadeOutTime);
        // A zero-length fade to zero makes the fade below start from silence.
        source.FadeToNewVolume(0, 0, -1);

        // Same combo-based choice as the parent's GetVolumeFraction, with levellingUp taking
        // precedence.
        float volumeFraction = audioManger.ComboLost ? (audioManger.PendingResove ? FractionVolumeNoCombo : FractionVolumeResovedToRoot) : FractionVolumePostCombo;
        volumeFraction = levellingUp ? FractionVolumeComboAcheived : volumeFraction;

        source.FadeToNewVolume(fadeInTime == -1 ? FadeInTime : fadeInTime, volumeFraction, -1);
        // NextDouble in [0,1) maps to a pan in [-1,1); for example, 0.25 gives -0.5.
        source.pan = (float)rnd.NextDouble() * 2f - 1f;
        source.loop = false;
        source.IsMusic = isMusic;
        audioManger.SetAudioSourceMuteness(source);
        DoPlayClip(source, fadeOutTime);
        return source;
    }

    protected void Update()
    {
        // Both timer fields start at zero, so the first Update already plays a clip;
        // realtimeSinceStartup is not affected by Time.timeScale.
        if (Time.realtimeSinceStartup - lastSoundChangeTime > timeToChange)
        {
            lastSoundChangeTime = Time.realtimeSinceStartup;
            // Example: min 2, max 6 and NextDouble 0.5 give a 4-second wait.
            timeToChange = (float)rnd.NextDouble() * (maxTimeBetweenSoundChange - minTimeBetweenSoundChange) + minTimeBetweenSoundChange;

            // While the parent is faded out for low volume the timer keeps running, but no clip
            // starts.
            if (!stoppedDueToVolNotLoudEnough)
            {
                PlayClip();
            }
        }
    }

    public override void KeyShift(float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
    {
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
    }

    public override void LevelUp()
    {
    }

    public override void ResolveToRoot()
    {
        base.ResolveToRoot();
    }

    IEnumerator LevelUpVolRoutine()
    {
        FadeToNewVolume(audioManger.ComboAchievedFadeTime, FractionVolumeComboAcheived);
        yield return new WaitForSeconds(audioManger.ComboAchievedFadeTime);
        FadeToNewVolume(audioManger.ComboAchievedFadeTime, FractionVolumePostCombo);
    }
}
