/*
 * Keeps at most maxAlive clips raised by ImageTargetPlayAudio. The oldest clip is destroyed when
 * the limit is reached, and all remaining clips are destroyed with this component.
 */
using UnityEngine;
using System.Collections.Generic;

public class AudioClipDestroyManager : MonoBehaviour 
{
    public List<AudioClip> audioClipList;
    public int maxAlive = 3;
    private System.Object lockObject = new System.Object();

    void OnEnable()
    {
        ImageTargetPlayAudio.OnLoadAudioClipEvent += OnLoadAudioClip;
    }

    void OnDisable()
    {
        ImageTargetPlayAudio.OnLoadAudioClipEvent -= OnLoadAudioClip;
    }

	void Start () {
        audioClipList = new List<AudioClip>();
	}


    public void OnLoadAudioClip(AudioClip clip)
    {
        lock (lockObject)
        {
            // The oldest clip is evicted only when the count is exactly maxAlive. With 3, the
            // fourth clip destroys the first, and the list becomes clips 2, 3 and 4.
            if (audioClipList.Count == maxAlive)
            {
                AudioClip removedClip = audioClipList[0];
                audioClipList.Remove(removedClip);
                Destroy(removedClip);
            }
            audioClipList.Add(clip);
        }
    }

    void OnDestroy()
    {
        for (int i = audioClipList.Count - 1; i >= 0; i--)
        {
            Destroy(audioClipList[i]);
        }
    }
}
