/*
 * Base list cell that shows one remote image in a RawImage and caches it on disk under
 * Application.persistentDataPath. SetImage is a coroutine that hides and destroys the old texture,
 * cancels any earlier load, then reads the cached file if present or downloads over HTTP, and
 * hands the texture to OnImageLoaded. OnImageLoaded writes a cache copy when none exists, sizes
 * the image through Utilities.GetTextureForRawImage or SetRawImageTexture, and fades it back in.
 * Subclasses change the sizing limit by overriding GetImageMaxHeight.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BestHTTP;

public class ImageCell : Prinovio.TableViewCell
{
	public RawImage aspectImage;

	public int index;
	public Button button;

	private int numTimesBecameVisible;
    /// <summary>
    /// Cached-file load in flight; disposed when SetImage starts again.
    /// </summary>
    private WWW www;
    private static float ANIMATION_DURATION = 0.2f;
    private static int BLUR_SPREAD = 4;
    private static int BLUR_ITERATIONS = 2;
    /// <summary>
    /// Pending HTTP download; aborted and disposed when SetImage starts again.
    /// </summary>
    private HTTPRequest mRequest = null;
    public int row;
	/// <summary>
	/// Get and set are marked Synchronized, so each access holds a lock on this instance.
	/// </summary>
	protected HTTPRequest DownloadImageRequest
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		get
		{
			return mRequest;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		set
		{
			mRequest = value;
		}
	}

    /// <summary>
    /// Height limit in canvas units used by SetRawImageTexture; DiscoverCell returns 205.
    /// </summary>
    protected virtual int GetImageMaxHeight()
    {
        return 839;
    }

    protected void SetRawImageTexture(RawImage rawImage, Texture2D texture)
    {
        // With a null image or texture nothing changes, neither the texture nor the size.
        if (rawImage != null && texture != null)
        {
            RectTransform transform = rawImage.GetComponent<RectTransform>();
            // Fits the texture inside canvasReferenceWidth by GetImageMaxHeight and keeps its
            // aspect ratio. Example with width 750 and height 839: the reference ratio is about
            // 0.89; a 1000 by 500 texture (ratio 2) scales by width, 0.75, to 750 by 375; a 400 by
            // 800 texture (ratio 0.5) scales by height, about 1.05, to about 420 by 839.
            float referenceRatio = Utilities.Instance.canvasReferenceWidth / (float)GetImageMaxHeight();
            float imageRatio = (float)texture.width / (float)texture.height;
            float ratioToUse = 1f;
            if (imageRatio > referenceRatio) // scale by width
            {
                ratioToUse = (float)Utilities.Instance.canvasReferenceWidth / (float)texture.width;
            }
            else // scale by height
            {
                ratioToUse = (float)GetImageMaxHeight() / (float)texture.height;
            }
            float newImageWidth = ratioToUse * (float)texture.width;
            float newImageHeight = ratioToUse * (float)texture.height;
            rawImage.texture = texture;
            transform.sizeDelta = new Vector2(newImageWidth, newImageHeight);
        }
    }
    
    public IEnumerator SetImage(string url, string folder, bool isNewStyle = false)
	{
		if (url != null)
		{
            if (aspectImage != null)
            {
                // Hidden until the new texture is ready; OnImageLoaded fades it back in.
                aspectImage.GetComponent<CanvasRenderer>().SetAlpha(0);
            }

            Texture t = null;
            if (aspectImage != null)
            {
                // The old texture is destroyed to free its memory before the new one loads.
                t = aspectImage.texture;
                aspectImage.texture = null;
                Destroy(t);
            }
            t = null;
            if (www != null)
            {
                www.Dispose();
                www = null;
            }
            if (DownloadImageRequest != null)
            {
                DownloadImageRequest.Abort();
                DownloadImageRequest.Dispose();
                DownloadImageRequest = null;
            }

            string filename = null;
            // Cache path is persistentDataPath plus folder plus the last URL segment, e.g. a URL
            // ending in /abc.jpg with folder /images/x/ gives persistentDataPath/images/x/abc.jpg;
            // a null folder leaves just the file name.
            string path = folder != null ? Application.persistentDataPath + folder : string.Empty;
            try
            {
                filename = new Uri(url).Segments.Last();
                path = path != null ? path + filename : null;
            }
            catch (System.UriFormatException e)
            {

            }

            string target = null;
            // A cached file is read through WWW with a file URI instead of downloading again.
            if (System.IO.File.Exists(path))
            {
                target = System.Uri.UriSchemeFile + System.Uri.SchemeDelimiter + path;
                www = new WWW(target);
                yield return www;
                if (www.isDone && www.error == null)
                {
                    OnImageLoaded(www.texture, url, folder, isNewStyle);
                }
            }
            else
            {
                target = url;
                DownloadImageRequest = new HTTPRequest(new Uri(target), HTTPMethods.Get);
                // If the cell has become inactive, the request is created but not sent and nothing
                // loads.
                if (gameObject.activeInHierarchy && gameObject.activeSelf)
                {
					DownloadImageRequest.Send();
					// HTTPRequest is itself an enumerator, so yielding it waits for the request to
					// end; only a Finished state with a status below 400 counts as success, so a
					// 404 or an aborted request leaves the image hidden.
					yield return StartCoroutine(DownloadImageRequest);
					if (DownloadImageRequest.State == HTTPRequestStates.Finished)
					{
						if (DownloadImageRequest.Response != null && DownloadImageRequest.Response.StatusCode < 400)
						{
							OnImageLoaded(DownloadImageRequest.Response.DataAsTexture2D, url, folder, isNewStyle);
						}
					}
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the same cache path as SetImage, picks the sizing mode, saves a copy only when that
    /// file is missing, then fades the image in.
    /// </summary>
    void OnImageLoaded(Texture2D texture, string url, string folder, bool isNewStyle = false)
    {
        if (texture != null)
        {
            string filename = null;
            string path = folder != null ? Application.persistentDataPath + folder : string.Empty;
            try
            {
                filename = new Uri(url).Segments.Last();
                path = path != null ? path + filename : null;
            }
            catch (System.UriFormatException e)
            {

            }
            // New style caches the texture returned by GetTextureForRawImage, so the saved file
            // holds that result rather than the download.
            if (isNewStyle)
            {
                // scale image to a set size
                aspectImage.texture = Utilities.GetTextureForRawImage(aspectImage, texture);
                if (!File.Exists(path))
                {
                    string washington_save_path = folder != null ? folder : string.Empty;
                    Utilities.SaveTextureToFile(aspectImage.texture as Texture2D, washington_save_path, filename);
                }
            }
            else
            {
                // save texture, but continue with the high res one we already downloaded
                if (!File.Exists(path))
                {
                    string washington_save_path = folder != null ? folder : string.Empty;
                    Utilities.SaveTextureToFile(texture, washington_save_path, filename);
                }
                
                SetRawImageTexture(aspectImage, texture);
            }
            
            // Undoes the SetAlpha(0) from SetImage over 0.2 seconds.
            aspectImage.CrossFadeAlpha(1, ANIMATION_DURATION, false);
        }
    }

    public void SetRowNumber(int rowNumber)
	{

	}

	public void NotifyBecameVisible()
	{
		numTimesBecameVisible++;
	}

    public void NotifyBecameInvisible()
    {
    }

}
