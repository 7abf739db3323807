// Stand-in for the Unity engine (UnityEngine): AudioClip and AudioSource; no sound, but a playback clock from clip length, pitch and loop.
using System;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		internal int m_Samples, m_Frequency = 44100;

		public int samples { get { return m_Samples; } }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream)
		{
			return new AudioClip { m_Name = name, m_Samples = lengthSamples, m_Frequency = frequency };
		}
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public bool mute;
		public float volume = 1f;
		public float pan;
		float m_Pitch = 1f;
		[NonSerialized] bool m_Playing;
		[NonSerialized] double m_Pos, m_Last;

		public float pitch { get { return m_Pitch; } set { Advance(); m_Pitch = value; } }
		public int timeSamples { get { Advance(); return (int)m_Pos; } set { Advance(); m_Pos = value; } }
		public bool isPlaying { get { Advance(); return m_Playing; } }

		// Plays from the position timeSamples was set to (0 after a stop or the end).
		public void Play()
		{
			Advance();
			if (clip == null || !Engine.Live(m_GameObject) || !m_Enabled) return;
			m_Playing = true;
		}

		public void Stop() { m_Playing = false; m_Pos = 0; }

		void Advance()
		{
			double now = Time.s_Real;
			if (m_Playing)
			{
				int n = clip != null ? clip.m_Samples : 0;
				if (n <= 0 || m_Dead || !m_Enabled || !Engine.Live(m_GameObject)) Stop();
				else
				{
					m_Pos += (now - m_Last) * m_Pitch * clip.m_Frequency;
					if (loop) m_Pos = ((m_Pos % n) + n) % n;
					else if (m_Pos >= n || m_Pos < 0) Stop();
				}
			}
			m_Last = now;
		}
	}
}
