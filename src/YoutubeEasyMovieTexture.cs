/*
 * Stores a YouTube video id or URL and calls LoadYoutubeInTexture once on Start.
 */
using UnityEngine;
using System.Net.Sockets;
using Prinovio;

public class YoutubeEasyMovieTexture : MonoBehaviour {


    public string youtubeVideoIdOrUrl;

    void Start() {
        LoadYoutubeInTexture();
    }

    public void LoadYoutubeInTexture() {
    }
}
