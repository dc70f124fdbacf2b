// Working replacement for the SavWav helper: written from its callers in src/ (AudioClipFetcher,
// Main, Global, ActionPanel, MessageViewController). Writes an AudioClip's samples (AudioClip.GetData)
// as a 16-bit PCM WAV file under Application.persistentDataPath; ".wav" is added to a name without it.
using System.IO;
using System.Text;
using UnityEngine;

public static class SavWav
{
	/// <summary>Where Save puts a file of this name, e.g. "audio/a.wav" gives persistentDataPath/audio/a.wav.</summary>
	public static string GetLocalPath(string filename)
	{
		filename = filename ?? "";
		if (!filename.ToLowerInvariant().EndsWith(".wav"))
			filename += ".wav";
		return Path.Combine(Application.persistentDataPath, filename);
	}

	public static bool Save(string filename, AudioClip clip)
	{
		return Save2(filename, clip) != null;
	}

	/// <summary>Saves the clip and returns its path; an empty name saves a recording as "recorded_audio.wav". Null without a clip.</summary>
	public static string Save2(string filename, AudioClip clip)
	{
		if (clip == null)
			return null;
		string path = GetLocalPath(string.IsNullOrEmpty(filename) ? "recorded_audio" : filename);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		int channels = clip.channels;
		float[] samples = new float[clip.samples * channels];
		clip.GetData(samples, 0);
		using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
			int dataSize = samples.Length * 2;
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			w.Write(36 + dataSize);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)channels);
			w.Write(clip.frequency);
			w.Write(clip.frequency * channels * 2);
			w.Write((short)(channels * 2));
			w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(dataSize);
			foreach (float s in samples)
				w.Write((short)(Mathf.Clamp(s, -1f, 1f) * 32767f));
		}
		return path;
	}
}
