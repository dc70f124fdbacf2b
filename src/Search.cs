using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
/// <summary>
/// Searches YouTube through the Data API v3, fetches per-video statistics and then thumbnails, and
/// draws the results with immediate-mode GUI.
/// </summary>
public class Search : MonoBehaviour {
    private YoutubeVideo youtube;
    private string loadintStr = string.Empty;
    string YourAPIKey = "YOUR_YOUTUBE_API_KEY"; // The YouTube Data API key
    public string searchString; // The string you wish to search for
    public int maxresults;      // The max number of results you wish to get back
    public bool filterByDate = true;// Set if you want the results filtered by publish date
    public bool useCategoryFilter;  // Whether to filter based on category
    public string category; // The category ID optionally used to filter results

    public Texture2D[] thumbs;  // The thumbnail images collected from the YouTube request
    public List<vData> videos;  // A list of videos with all the accompanying data collected from the query

    bool generated;
    public Texture2D fenvedorBg;
    int getDataCounter, currentLoadCounter;

	void Start() {
        videos = new List<vData>();                     // List of youtube videos collected from request
        // This size is a placeholder; GetVideoInfo replaces the array with one sized to the
        // results actually returned.
        thumbs = new Texture2D[maxresults];
        youtube = new YoutubeVideo();                     // Create a youtubevideo to store all the video attributes in to              
    }	

    void OnGUI() { 
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), fenvedorBg);       

        GUI.Label(new Rect(0, 40, 40, 20), "Search:");
        // Input is capped at 25 characters.
        searchString = GUI.TextField(new Rect(50, 40, 100,20), searchString, 25);
        GUI.Label(new Rect(150, 40, 60, 20), "Category:");
        category = GUI.TextField(new Rect(200, 40, 100, 20), category, 25);
        if (GUI.Button(new Rect(0, 190, 100, 60), "Filter Category:\n" + useCategoryFilter)) {
            if (useCategoryFilter) {
                useCategoryFilter = false;
            }
            else {
                useCategoryFilter = true;
            }
        }

        if (GUI.Button(new Rect(0, 70, 100, 100), "Search Video")) {            
            YoutubeV3Call("video");
        }
        if (GUI.Button(new Rect(0, 270, 100, 60), "Filter By Date:\n" + filterByDate)) {
            if (filterByDate) {
                filterByDate = false;
            }
            else {
                filterByDate = true;
            }
        }

        if (generated) {
            int yPos = 70;
            // Rows are 100 pixels tall from y = 70, so row 0 starts at 70, row 1 at 170 and row 2
            // at 270.
            for (int i = 0; i < videos.Count; i++) {               
                GUI.DrawTexture(new Rect(100, yPos, 100, 100), thumbs[i]);
                // If the user clicks on a thumbnail play the video
                if (GUI.Button(new Rect(100, yPos, 100, 100), string.Empty)) {
                    Debug.Log("Started Video - Only run on mobile");
                    StartCoroutine(PlayVideo(youtube.RequestVideo(videos[i].id, 360)));// Request the WWW from the youtubeVideo script and attempt to play it on the device at 360p
                }
                GUI.Label(new Rect(210, yPos + 2, 200, 20), videos[i].title);
                GUI.Label(new Rect(210, yPos + 22, 200, 20), "Duration: " + videos[i].duration);
                GUI.Label(new Rect(210, yPos + 42, 200, 20), "Views: " + videos[i].views + " Likes: " + videos[i].likes + string.Empty);
                GUI.Label(new Rect(210, yPos + 62, 200, 20), "Dislikes: " + videos[i].dislikes + " Fav: " + videos[i].favorites);
                GUI.Label(new Rect(210, yPos + 82, 200, 20), "Comments: " + videos[i].comments);
                
                yPos += 100;
            }
        }
        GUI.Label(new Rect(Screen.width / 2, Screen.height / 2, 100, 30), loadintStr);
    }
   
    /// <summary>
    /// On handheld devices the yield lasts until the full-screen movie closes; scene 0 is reloaded
    /// afterwards.
    /// </summary>
    public IEnumerator PlayVideo(string url) {
        yield return Handheld.PlayFullScreenMovie(url, Color.black, FullScreenMovieControlMode.Full, FullScreenMovieScalingMode.Fill);
        Debug.Log("below this line will run when the video is finished");
        VideoFinished();
    }

    public void VideoFinished() {
        Debug.Log("Finished!");
        Application.LoadLevel(0);
    }

    //Create the request string with the users search, optional filters e.g. by date, category and max results
   public void YoutubeV3Call(string searchType) {
        // Clearing generated, the list and the counter stops OnGUI drawing the previous results
        // and restarts the completion count for the new search.
        StopAllCoroutines();
        generated = false;
        videos = new List<vData>();
        currentLoadCounter = 0;
        // Only spaces are encoded; every other character goes into the query as typed.
        string replaced = searchString.Replace(" ", "%20"); // Replace any spaces needed in the search
        // Four URL variants: order=date is added when filterByDate is set, and category when
        // useCategoryFilter is set.
        if(filterByDate){
            if (useCategoryFilter)
                StartCoroutine(VideoSearchV3("https://www.googleapis.com/youtube/v3/search?q=" + replaced + "&key=" + YourAPIKey + "&part=snippet,id&order=date&type=video&category=" + category + "&maxResults=" + maxresults + string.Empty));
            else
                StartCoroutine(VideoSearchV3("https://www.googleapis.com/youtube/v3/search?q=" + replaced + "&key=" + YourAPIKey + "&part=snippet,id&order=date&type=video&maxResults=" + maxresults + string.Empty)); 
        }
        else{
            if (useCategoryFilter)
                StartCoroutine(VideoSearchV3("https://www.googleapis.com/youtube/v3/search?q=" + replaced + "&key=" + YourAPIKey + "&part=snippet,id&type=video&category=" + category + "&maxResults=" + maxresults + string.Empty));
            else
                StartCoroutine(VideoSearchV3("https://www.googleapis.com/youtube/v3/search?q=" + replaced + "&key=" + YourAPIKey + "&part=snippet,id&type=video&maxResults=" + maxresults )); 
        }         
    } 

    //Take the YouTube search string and extract all the necessary information from the WWW
    IEnumerator VideoSearchV3(string url) {
        WWW call = new WWW(url);
		loadintStr="Loading...";
        yield return call;
        JSONNode youtubeReturn = JSON.Parse(call.text);
        youtubeReturn = youtubeReturn["items"];

        if (call.text == string.Empty || call.text == null) 
		{
            loadintStr = "ERROR>>>";
        }
        Debug.Log(call.text);
        // The number of GetVideoInfo requests that must finish before thumbnails are fetched.
        getDataCounter = youtubeReturn.Count;

        if (getDataCounter <= 0)
            loadintStr = "nothing found";

        // One GetVideoInfo coroutine per hit, all running at once.
        for (int i = 0; i < youtubeReturn.Count; i++) 
		{           
           StartCoroutine(GetVideoInfo((string)youtubeReturn[i]["id"]["videoId"], (string)youtubeReturn[i]["snippet"]["thumbnails"]["default"]["url"], (string)youtubeReturn[i]["snippet"]["title"], (string)youtubeReturn[i]["snippet"]["description"]));
        }          
    }

    /// <summary>
    /// Fetches duration and statistics for one video. Results are appended in the order responses
    /// arrive, so the list order can differ from the search order.
    /// </summary>
    IEnumerator GetVideoInfo(string videoId, string videoThumb, string videoTitle, string videoDescription)
    {

        WWW ncal = new WWW("https://www.googleapis.com/youtube/v3/videos?key=" + YourAPIKey + "&part=contentDetails,statistics&id=" + videoId);
        yield return ncal;
        JSONNode youtubeNewReturn = string.IsNullOrEmpty(ncal.error) ? JSON.Parse(ncal.text) : null;
        // A request that fails or returns no items is still counted so the search can complete.
        if (youtubeNewReturn != null && youtubeNewReturn["items"].Count > 0) {
            JSONNode data = JSON.Parse(youtubeNewReturn["items"][0].ToString());

            string title = videoTitle;
            string desc = videoDescription;
            string id = videoId;
            string thumb = videoThumb;
            // The API returns an ISO 8601 duration, e.g. "PT4M13S", which becomes "4M13S".
            string duration = (string)data["contentDetails"]["duration"]; duration = duration.Replace("PT", string.Empty);// Remove irrelevant "PT" text 

            string views = (string)data["statistics"]["viewCount"];
            string likes = (string)data["statistics"]["likeCount"];
            string dislikes = (string)data["statistics"]["dislikeCount"];
            string favorites = (string)data["statistics"]["favoriteCount"];
            string comments = (string)data["statistics"]["commentCount"];

            videos.Add(new vData(title, duration, thumb, id, desc, views, likes, dislikes, favorites, comments));
        }
        currentLoadCounter++;
        // The last response to arrive starts the thumbnail downloads; thumbs is resized to
        // videos.Count so its indexes line up with the list.
        if (currentLoadCounter >= getDataCounter) {
            thumbs = new Texture2D[videos.Count];

            for (int i = 0; i < videos.Count; i++) {
                StartCoroutine(DownloadThumbs(videos[i].thumbnail, i));
            }
			// generated is set before the thumbnails finish, so thumbs entries fill in as their
			// downloads complete.
			loadintStr =string.Empty;
            generated = true;          
        }   
    }

    //Download the thumbnails from the url returned in the YouTube request
    public IEnumerator DownloadThumbs(string url, int idx) {
		
        // Each download writes only its own slot idx, so downloads can complete in any order.
        WWW www = new WWW(url);
        yield return www;
        thumbs[idx] = new Texture2D(100, 100);
        www.LoadImageIntoTexture(thumbs[idx]);      
    }
}
