// Working replacement for the WWUtils WAV reader: written from its caller in src/ (AudioClipFetcher).
// Reads a RIFF/WAVE file of integer PCM (8, 16, 24 or 32 bits) and gives the first channel as floats
// in [-1, 1] with the sample count per channel and the sample rate.
using System;
using System.Text;

namespace WWUtils.Audio
{
	public class WAV
	{
		public float[] LeftChannel { get; private set; }
		public int SampleCount { get; private set; }
		public int Frequency { get; private set; }

		public WAV(byte[] wav)
		{
			if (wav == null || wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
				throw new FormatException("WAV: not a RIFF/WAVE file");
			int channels = 0, bits = 0, pos = 12;
			while (pos + 8 <= wav.Length) {
				string id = Encoding.ASCII.GetString(wav, pos, 4);
				int size = BitConverter.ToInt32(wav, pos + 4);
				int body = pos + 8;
				if (id == "fmt ") {
					if (BitConverter.ToInt16(wav, body) != 1)
						throw new FormatException("WAV: only integer PCM is read");
					channels = BitConverter.ToInt16(wav, body + 2);
					Frequency = BitConverter.ToInt32(wav, body + 4);
					bits = BitConverter.ToInt16(wav, body + 14);
				} else if (id == "data") {
					if (channels == 0)
						throw new FormatException("WAV: data before fmt");
					int bytesPerSample = bits / 8;
					size = Math.Min(size, wav.Length - body);
					SampleCount = size / (bytesPerSample * channels);
					LeftChannel = new float[SampleCount];
					for (int i = 0; i < SampleCount; i++)
						LeftChannel[i] = ReadSample(wav, body + i * bytesPerSample * channels, bytesPerSample);
					return;
				}
				pos = body + size + (size & 1);
			}
			throw new FormatException("WAV: no data chunk");
		}

		static float ReadSample(byte[] b, int at, int bytes)
		{
			switch (bytes) {
			case 1: return (b[at] - 128) / 128f;
			case 2: return BitConverter.ToInt16(b, at) / 32768f;
			case 3: return ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f;
			default: return BitConverter.ToInt32(b, at) / 2147483648f;
			}
		}
	}
}
