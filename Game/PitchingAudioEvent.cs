using UnityEngine;
/// <summary>
/// This stores a number of clips that when tapped
/// One of the clips is played randomly.
/// It can be set to fade down/up depending on the speed of the taps
/// </summary>
public class PitchingAudioEvent : TapAudioEvent
{
	public override bool WillLoop ()
	{
		// Pitching clips always loop.
		return true;
	}

	public override FadingAudioSource PlayClip (float fadeInTime = -1, float fadeOutTime = -1, bool levellingUp = false)
	{
		if (clipLoadingComplete == false) {
			return null;
		}
		// Repeats the loading check before handing off to TapAudioEvent.PlayClip.
		return base.PlayClip (fadeInTime, fadeOutTime, levellingUp);
	}
}
