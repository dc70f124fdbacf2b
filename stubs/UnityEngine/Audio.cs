// Stand-in for the Unity engine: AudioClip holding real samples (WAV files read), AudioSource playing
// as state over unscaled time (no sound is made).
using System;
using System.IO;

namespace UnityEngine
{
	public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

	public sealed class AudioClip : Object
	{
		float[] m_data;
		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length => frequency > 0 ? (float)samples / frequency : 0f;
		public bool isReadyToPlay => true;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream) =>
			Create(name, lengthSamples, channels, frequency, stream);
		public bool GetData(float[] data, int offsetSamples)
		{
			// Copies only up to the clip's end, leaves the rest of data as it was, and reports
			// true even when nothing is copied; Unity's GetData returns false when it fails.
			Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Max(0, Math.Min(data.Length, m_data.Length - offsetSamples * channels)));
			return true;
		}
		public bool SetData(float[] data, int offsetSamples)
		{
			Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Max(0, Math.Min(data.Length, m_data.Length - offsetSamples * channels)));
			return true;
		}

		/// <summary>A clip from a PCM WAV file (8 or 16 bit); null when the bytes are not one.</summary>
		internal static AudioClip FromWav(byte[] b, string name)
		{
			if (b == null || b.Length < 44 || b[0] != 'R' || b[8] != 'W') return null;
			int ch = 1, freq = 44100, bits = 16, pos = 12;
			while (pos + 8 <= b.Length)
			{
				string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
				int size = BitConverter.ToInt32(b, pos + 4);
				if (id == "fmt ") { ch = BitConverter.ToInt16(b, pos + 10); freq = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
				else if (id == "data")
				{
					size = Math.Min(size, b.Length - pos - 8);
					int bytes = bits / 8, n = size / bytes;
					var clip = Create(name, n / Math.Max(1, ch), ch, freq, false);
					for (int i = 0; i < n; i++)
						clip.m_data[i] = bits == 16 ? BitConverter.ToInt16(b, pos + 8 + i * 2) / 32768f : (b[pos + 8 + i] - 128) / 128f;
					return clip;
				}
				pos += 8 + size + (size & 1);
			}
			return null;
		}
	}

	public class AudioSource : Behaviour
	{
		float m_start = -1f;
		public AudioClip clip { get; set; }
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float maxDistance { get; set; } = 500f;
		/// <summary>Playing from Play() until the clip's length has passed (for ever when looping).</summary>
		public bool isPlaying => m_start >= 0f && clip != null && (loop || Time.unscaledTime - m_start < clip.length);
		public void Play() => m_start = clip != null ? Time.unscaledTime : -1f;
		public void Stop() => m_start = -1f;
		/// <summary>
		/// Only logs the clip's name. Unlike Unity, it starts no playback, and isPlaying stays as
		/// it was.
		/// </summary>
		public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Debug.Log("AudioSource.PlayOneShot: " + clip?.name);
	}
}
