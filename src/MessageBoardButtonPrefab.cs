/*
 * Message board row showing author, counters and timestamp that can also find the length of an
 * audio clip. InitAudioLength loads the clip through an AudioClipFetcher on this object and
 * reports the whole-second length with the row number through a delegate.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;
using System.IO;

public class MessageBoardButtonPrefab : TableViewCell
{
    private AudioLengthProperties _properties;

    public Image authorImage;
    public Image userTypeImage;
    public Text authorName;
    public Text viewCountValueText;
    public Text likeCountValueText;
    public Text timeStampText;
    public TimerLayout timerLayout;

    public int index;

    public Button button;

    private int m_numTimesBecameVisible;

    private bool _shouldGetAudioLength;
    
    public void SetRowNumber(int rowNumber)
    {

    }

    public void NotifyBecameVisible()
    {
        m_numTimesBecameVisible++;
    }

    public void InitAudioLength(string url, int row, OnGetAudioLengthDelegate theDelegate)
    {
        // On an inactive object nothing starts and the delegate is never called, because
        // coroutines cannot run there.
        if (this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
        {
            string audioPath = url;
            string localPath = Global.GetLocalPath(url);
            // A copy at Global.GetLocalPath is loaded instead of the remote URL when it exists.
            if (File.Exists(localPath))
            {
                audioPath = "file://" + localPath;
            }

            // Reuses one fetcher per object, so repeated calls add no further components.
            AudioClipFetcher clipFetcher = this.GetComponent<AudioClipFetcher>();
            if (clipFetcher == null)
            {
                clipFetcher = this.gameObject.AddComponent<AudioClipFetcher>();
            }
            StartCoroutine(clipFetcher.FetchAudio(audioPath, delegate (AudioClip theAudioClip) {
                float audioLength = 0;
                if (theAudioClip != null)
                {
                    // Floored to whole seconds, e.g. 12.8 becomes 12; a failed load reports 0.
                    audioLength = Mathf.Floor(theAudioClip.length);
                }
                if (theDelegate != null)
                {
                    theDelegate(row, audioLength);
                }
            }));
        }
    }

    public delegate void OnGetAudioLengthDelegate(int row, float audioLength);

    private class AudioLengthProperties
    {
        public string url;
        public int row;
        public OnGetAudioLengthDelegate theDelegate;
    }
}
