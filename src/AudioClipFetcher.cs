using UnityEngine;
using System.Collections;
using System.IO;
using System.Linq;

public class AudioClipFetcher : MonoBehaviour 
{
    public delegate void OnAudioFetched(AudioClip clip);
	public IEnumerator FetchAudio(string url, OnAudioFetched callBack)
	{
		AudioClip audioClip = null;
        string exceptUrl = "file://";              
        
        if (url.StartsWith(exceptUrl))
        {
            WWW request = new WWW(url);
            yield return request;
            audioClip = request.audioClip;            
        }
        else
        {
            // Only the host changes here. The last path segment, which names the cached file,
            // stays the same.
            url = url.Replace("legacy-audio.example","api.example");
            BestHTTP.HTTPRequest request = new BestHTTP.HTTPRequest(new System.Uri(url), BestHTTP.HTTPMethods.Get);
            request.Send();
            yield return StartCoroutine(request);
            // Anything other than a finished request with a status below 400 leaves the clip null,
            // so nothing is saved and the callback receives null.
            if (request.State == BestHTTP.HTTPRequestStates.Finished && request.Response != null && request.Response.StatusCode < 400)
            {
                WWUtils.Audio.WAV wav = new WWUtils.Audio.WAV(request.Response.Data);
                // A mono clip built from the WAV's left channel only.
                audioClip = AudioClip.Create("testSound", wav.SampleCount, 1, wav.Frequency, false, false);
                audioClip.SetData(wav.LeftChannel, 0);
            }        
        }

        if(audioClip != null)
        {
            string localPath = GetLocalPath(url);
            // The clip is saved only if that cached file does not exist yet.
            if (!File.Exists(localPath))
            {                
                SavWav.Save(GetLastDirectoryWithFileName(url),audioClip);
            }     
        }
        if (callBack != null) 
        {
            callBack.Invoke(audioClip);
        }		
	}

    string GetLocalPath(string audioFileUrl)
    {
        string local =  SavWav.GetLocalPath(GetLastDirectoryWithFileName(audioFileUrl));
        return local;        
    }

    string GetLastDirectoryWithFileName(string audioFileUrl)
    {
        if (audioFileUrl == null || string.Equals(audioFileUrl,string.Empty))
        {
            return null;
        }
        System.Uri uri = new System.Uri(audioFileUrl);
        // For example, ".../clips/song.wav" gives "song.wav", which produces the path
        // "audio/song.wav".
        string audioFileName = uri.Segments.Last();
        var path = "audio/" + audioFileName;
        return path;
    }
}
