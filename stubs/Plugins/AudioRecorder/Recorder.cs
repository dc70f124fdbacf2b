// Stand-in for the AudioRecorder plug-in: no microphone. A recording lasts from StartRecording to
// StopRecording in game time (Time.time), at most the seconds asked for, and its clip holds silence.
using System;
using UnityEngine;

namespace AudioRecorder
{
	public class Recorder
	{
		const int Frequency = 44100;

		public event Action<bool, string> onInit;
		public event Action<AudioClip> onFinish;

		float startTime;
		int maxSeconds;
		bool recording;

		public AudioClip Clip { get; private set; }

		public void Init()
		{
			if (onInit != null)
				onInit(true, null);
		}

		public void StartRecording(bool loop, int seconds)
		{
			recording = true;
			startTime = Time.time;
			maxSeconds = seconds;
		}

		public void StopRecording()
		{
			if (!recording)
				return;
			recording = false;
			float length = Mathf.Min(Time.time - startTime, maxSeconds);
			Clip = AudioClip.Create("Recording", Mathf.Max(1, Mathf.RoundToInt(length * Frequency)), 1, Frequency, false);
			if (onFinish != null)
				onFinish(Clip);
		}
	}
}
