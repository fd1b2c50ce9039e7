// Stand-in for the engine's (UnityEngine) audio: clips keep their samples and sources only mark
// themselves playing; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		private float[] m_data;

		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length => (float)samples / frequency;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip
			{
				name = name,
				samples = lengthSamples,
				channels = channels,
				frequency = frequency,
				m_data = new float[lengthSamples * channels],
			};
		}

		public bool SetData(float[] data, int offsetSamples)
		{
			Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
			return true;
		}
	}

	public class AudioSource : Component
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float spatialBlend { get; set; }
		public float maxDistance { get; set; } = 500f;
		public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
		public bool isPlaying { get; private set; }

		/// <summary>
		/// Here isPlaying stays true for good, even with no clip; in Unity it turns false once the
		/// clip ends.
		/// </summary>
		public void Play() { isPlaying = true; }
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
	}

	public class AudioMixer : Object
	{
		public List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();

		// The groups whose name begins with subPath.
		public AudioMixerGroup[] FindMatchingGroups(string subPath)
		{
			return m_groups.FindAll(g => g.name.StartsWith(subPath, StringComparison.Ordinal)).ToArray();
		}
	}
}
