/*
 * Plays an audio file tied to a Vuforia image target when the target becomes tracked, or when a
 * play button carrying its trackable name is tapped. LoadAudioIfNecessary reads the clip from
 * AudioFilePath once through WWW and keeps it on the AudioSource. It then raises the static
 * OnLoadAudioClipEvent and plays. Play starts a timer coroutine that stops the source half a
 * second after the clip's length. Each start and stop reports the trackable name, play state and
 * clip length to an AugmentedRealityPanel if one exists. The isPlaying flag, shared by Play,
 * DelayedCallback and StopAudio, drives the toggle in PlayButtonTapped.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using Vuforia;
using System;

public class ImageTargetPlayAudio : MonoBehaviour, ITrackableEventHandler
{
    #region PROTECTED_MEMBER_VARIABLES

    private TrackableBehaviour mTrackableBehaviour;
    /// <summary>
    /// Holds the running timer coroutine so StopAudio can cancel it before it fires.
    /// </summary>
    private IEnumerator delayedCallback;
    /// <summary>
    /// Used to detect the untracked-to-tracked edge, so audio starts only once per detection.
    /// </summary>
    private bool isTracked;
    private bool isPlaying;

    public delegate void OnLoadAudioClipDelegate(AudioClip clip);

    /// <summary>
    /// Static, so listeners receive clips loaded by every instance, not just one target.
    /// </summary>
    private static OnLoadAudioClipDelegate onLoadAudioClipEvent;

    // an event that can be listened
    public static event OnLoadAudioClipDelegate OnLoadAudioClipEvent
    {
        add { onLoadAudioClipEvent += value; }
        remove { onLoadAudioClipEvent -= value; }
    }

    #endregion //PROTECTED_MEMBER_VARIABLES

    public string AudioFilePath { get; set; }


    void Start()
    {
        mTrackableBehaviour = GetComponent<TrackableBehaviour>();
        if (mTrackableBehaviour)
        {
            mTrackableBehaviour.RegisterTrackableEventHandler(this);
        }
    }

    /// <summary>
    /// Implementation of the ITrackableEventHandler function called when the
    /// tracking state changes.
    /// </summary>
    public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
    {
        if (newStatus == TrackableBehaviour.Status.DETECTED ||
            newStatus == TrackableBehaviour.Status.TRACKED ||
            newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
        {
            // Repeated TRACKED or EXTENDED_TRACKED updates arrive while already tracked and must
            // not restart the audio.
            if (!isTracked)
            {
                StartToPlayAudio();
            }
            isTracked = true;
        }
        else
        {
            isTracked = false;
        }
    }


    public void StartToPlayAudio()
    {
        // The search also returns this instance, so it is stopped too. Only one active target's
        // audio plays at a time.
        var otherAudioPlayers = GameObject.FindObjectsOfType<ImageTargetPlayAudio>();
        foreach (var player in otherAudioPlayers)
        {
            player.StopAudio();
        }

        StartCoroutine(LoadAudioIfNecessary());
    }


    private void SetPageDetail(AudioSource src)
    {
        AugmentedRealityPanel panel = GameObject.FindObjectOfType<AugmentedRealityPanel>();
        if (panel != null)
        {
            // A length of -1 tells the panel that no clip is loaded yet.
            float audioLength = src.clip != null ? src.clip.length : -1;
            panel.SetPageDetail(mTrackableBehaviour.TrackableName, src.isPlaying, audioLength);
        }
    }


    public IEnumerator LoadAudioIfNecessary()
    {
        var src = GetComponent<AudioSource>();
        if (src == null)
        {
            // Do not use AudioSource src = AddComponent<AudioSource>();
            // because SoundPlayManager is not instance of AudioSource
            src = this.GetOrAddComponent<AudioSource>();
        }

        // The loaded clip stays on the AudioSource, so the file is read only on the first play.
        // Later calls go to the else branch and replay it.
        if (src.clip == null)
        {
            // A missing path or file ends the coroutine without playing or reporting to the panel.
            if (AudioFilePath == null || !File.Exists(AudioFilePath))
            {
                yield break;
            }

            // Set Page Detail
            SetPageDetail(src);

            // Start a download of the given URL
            WWW www = new WWW("file://" + AudioFilePath);

            // Wait for download to complete
            yield return www;

            // assign the downloaded AudioClip to the audio source and play it
            if (www.isDone && www.error == null)
            {
                // Passing false requests a 2D clip, so playback does not depend on the target's
                // position.
                AudioClip clip = www.GetAudioClip(false);

                src.clip = clip;

                if (onLoadAudioClipEvent != null)
                {
                    onLoadAudioClipEvent(clip);
                }

                Play();

                // Reported again after Play so the panel sees isPlaying true and the real clip
                // length.
                SetPageDetail(src);
            }
        }
        else
        {
            Play();
            SetPageDetail(src);
        }
    }


    void Play()
    {
        // Relies on an AudioSource with a clip, which LoadAudioIfNecessary sets up before every
        // call here.
        var src = GetComponent<AudioSource>();
        src.Play();

        // For example, a 12-second clip is stopped and reported at 12.5 seconds, unless StopAudio
        // cancels this timer first.
        this.delayedCallback = DelayedCallback(src.clip.length);
        StartCoroutine(this.delayedCallback);
        isPlaying = true;
    }


    IEnumerator DelayedCallback(float time)
    {
        // The extra half second gives playback time to end before Stop is called.
        yield return new WaitForSeconds(time + 0.5f);

        var src = GetComponent<AudioSource>();
        src.Stop();

        // Set Page Detail
        SetPageDetail(src);

        isPlaying = false;
    }


    public void StopAudio()
    {
        var src = GetComponent<AudioSource>();
        // Instances that never created an AudioSource return here unchanged.
        if (src == null)
        {
            return;
        }
        src.Stop();

        // Null until Play has run at least once.
        if (delayedCallback != null)
        {
            StopCoroutine(delayedCallback);
        }

        // Set Page Detail
        SetPageDetail(src);

        isPlaying = false;
    }

    public bool IsPlaying()
    {
        return this.isPlaying;
    }


    /// <summary>
    /// Toggles play or stop only when imageId equals this trackable's name, and returns whether it
    /// matched. Unlike StartToPlayAudio, the play branch does not stop other instances.
    /// </summary>
    public bool PlayButtonTapped(string imageId)
    {
        if (imageId == null)
        {
            return false;
        }

        var src = GetComponent<AudioSource>();

        Debug.Log("trackable name play button tapped: " + mTrackableBehaviour.TrackableName);

        if (String.Equals(imageId, mTrackableBehaviour.TrackableName))
        {
            if (isPlaying)
            {
                StopAudio();
                Debug.Log("stopped audio: " + mTrackableBehaviour.TrackableName);
            }
            else
            {
                StartCoroutine(LoadAudioIfNecessary());
                Debug.Log("play audio: " + mTrackableBehaviour.TrackableName);
            }

            return true;
        }

        return false;
    }
}
