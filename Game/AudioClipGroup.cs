/*
 * Wraps an AudioClip array so it serializes as one inspector field while still being indexed and
 * measured like an array.
 */
using UnityEngine;

[System.Serializable]
public class AudioClipGroup
{
    [HideInInspector]
    public int[] audioClipIndexes;

    public AudioClip[] audioClips = new AudioClip[0];

    public AudioClip this[int index]
    {
        get { return audioClips[index]; }
        set { audioClips[index] = value; }
    }

    public int Length
    {
        get { return audioClips.Length; }
    }

    public long LongLength
    {
        get { return audioClips.LongLength; }
    }
}
