// Stand-in for Easy Movie Texture's MediaPlayerCtrl: no video decoder. A "file://" movie that exists on
// disk (or any other URL) opens as READY and, as the player does once the video has opened, reports its
// size through OnResize in the next frame; Play and Stop move the state. Playback never reaches its end.
using System.IO;
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
	public enum MEDIAPLAYER_STATE { NOT_READY, READY, END, PLAYING, PAUSED, STOPPED, ERROR }

	public delegate void VideoEnd();
	public delegate void VideoResize();

	public string m_strFileName;
	public bool m_bLoop;
	public bool m_bAutoPlay;

	public VideoEnd OnEnd;
	public VideoResize OnResize;

	MEDIAPLAYER_STATE state = MEDIAPLAYER_STATE.NOT_READY;

	void Start()
	{
		if (!string.IsNullOrEmpty(m_strFileName) && state == MEDIAPLAYER_STATE.NOT_READY)
			Open();
		if (m_bAutoPlay)
			Play();
	}

	void Open()
	{
		const string fileScheme = "file://";
		bool missing = m_strFileName == null || (m_strFileName.StartsWith(fileScheme) && !File.Exists(m_strFileName.Substring(fileScheme.Length)));
		state = missing ? MEDIAPLAYER_STATE.ERROR : MEDIAPLAYER_STATE.READY;
		if (missing)
			Debug.LogError("MediaPlayerCtrl: cannot open " + m_strFileName);
		else
			Host.Post(() => OnResize?.Invoke());
	}

	public MEDIAPLAYER_STATE GetCurrentState()
	{
		return state;
	}

	public void Play()
	{
		if (state == MEDIAPLAYER_STATE.NOT_READY)
			Open();
		if (state != MEDIAPLAYER_STATE.ERROR)
			state = MEDIAPLAYER_STATE.PLAYING;
	}

	public void Stop()
	{
		if (state == MEDIAPLAYER_STATE.PLAYING || state == MEDIAPLAYER_STATE.PAUSED)
			state = MEDIAPLAYER_STATE.STOPPED;
	}
}
