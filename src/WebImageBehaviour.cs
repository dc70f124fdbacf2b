/*
 * Loads an image into a UI Image, either from an asset bundle or from a file cache under
 * Application.persistentDataPath. On a cache miss it downloads the image with WWW and writes the
 * cache file. DownloadImage picks the source and starts the matching coroutine, and on the cache
 * route the URL's file extension chooses the texture format. DownloadImageCoroutine is a separate
 * route that hands the texture to a callback instead of setting the Image, and can skip the cache
 * with forceDownload. Both cache routes dispose the request held in the www field before starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class WebImageBehaviour : MonoBehaviour {
    public Image image;

    private WWW www;
    private ImageFormat imageFormat = ImageFormat.Unknown;
    /// <summary>
    /// Reused across loads; its format, chosen from the URL, decides how loaded images are stored.
    /// </summary>
    private Texture2D texture;

    protected virtual void ButtonTapped() {}

    /// <summary>
    /// The sprite is cleared at once; coroutines only run on an active GameObject, so when it is
    /// inactive nothing loads and the Image stays empty.
    /// </summary>
    public void DownloadImage(string url, string cachePath, AssetBundle bundle = null) {
        if (image != null) {
            image.sprite = null;
        }
        
        if (gameObject.activeInHierarchy) {
            if (bundle == null) {
                StartCoroutine(LoadTextureFromCacheOrDownload(url, cachePath));
            }
            else {
                StartCoroutine(LoadTextureFromAssetBundle(url, bundle));
            }
        }
    }

    /// <summary>
    /// Reads the extension of the URI's last path segment, case-insensitively, so a path ending in
    /// photo.JPG followed by a query string gives Jpeg; a URL that isn't absolute is logged and
    /// gives Unknown, as does any other extension.
    /// </summary>
    private ImageFormat GetImageFormat(string url) {
        if (url != null) {
            try {
                string lastSegment = new System.Uri(url).Segments.Last();
                string extension = System.IO.Path.GetExtension(lastSegment);
                if (string.Compare(extension, ".bmp", true) == 0) {
                    return ImageFormat.Bmp;
                }
                else if (string.Compare(extension, ".gif", true) == 0) {
                    return ImageFormat.Gif;
                }
                else if (string.Compare(extension, ".jpeg", true) == 0 || string.Compare(extension, ".jpg", true) == 0) {
                    return ImageFormat.Jpeg;
                }
                else if (string.Compare(extension, ".png", true) == 0) {
                    return ImageFormat.Png;
                }
            }
            catch (UriFormatException e) {
                Debug.LogError(e.Message);
            }
        }
        return ImageFormat.Unknown;
    }

    protected IEnumerator LoadTextureFromAssetBundle(string url, AssetBundle bundle) {
        if (url == null) {
            yield break;
        }

        // Each bundle load yields a new texture, so the previous one is destroyed first.
        if (this.texture != null) {
            Destroy(this.texture);
        }

        // The url is used as the asset name inside the bundle.
        AssetBundleRequest request = bundle.LoadAssetAsync(url);
        yield return request;

        this.texture = request.asset as Texture2D;
        if (image != null) {
            image.sprite = Sprite.Create(this.texture, new Rect(0, 0, this.texture.width, this.texture.height), new Vector2(this.texture.width/2, this.texture.height/2));
        }
    }

    protected IEnumerator LoadTextureFromCacheOrDownload(string url, string cachePath) {
        if (url == null) {
            yield break;
        }

        if (this.www != null) {
            this.www.Dispose();
            this.www = null;
        }

        string filename = null;
        
        ImageFormat imageFormat = ImageFormat.Unknown;
        // The cache file path is persistentDataPath, then cachePath, then the last URL segment,
        // joined without separators, so cachePath must supply its own slashes.
        string path = cachePath != null ? Application.persistentDataPath + cachePath : string.Empty;
        try {
            filename = new System.Uri(url).Segments.Last();
            path = path != null ? path + filename : null;
        }
        catch (UriFormatException e) {
            Debug.LogError(e.Message);
        }

        // With no texture yet, only JPEG and PNG get one, a 4×4 placeholder in DXT1 or DXT5 that
        // LoadImageIntoTexture resizes; for any other format texture stays null and the load stops
        // below.
        if (this.texture == null) {
			ImageFormat newImageFormat = GetImageFormat(url);
            imageFormat = newImageFormat;
			switch (newImageFormat) {
			case ImageFormat.Jpeg:
				this.texture = new Texture2D(4, 4, TextureFormat.DXT1, false);
				break;
			case ImageFormat.Png:
				this.texture = new Texture2D(4, 4, TextureFormat.DXT5, false);
				break;
			}
        }
        else {
			ImageFormat newImageFormat = GetImageFormat(url);
            if (imageFormat != newImageFormat) {
                Destroy(this.texture);
              imageFormat = newImageFormat;
			  switch (newImageFormat) {
			  case ImageFormat.Jpeg:
				  this.texture = new Texture2D(4, 4, TextureFormat.DXT1, false);
				  break;
			  case ImageFormat.Png:
				  this.texture = new Texture2D(4, 4, TextureFormat.DXT5, false);
				  break;
			  }
            }
        }

        if (this.texture == null) {
            yield break;
        }

        string target = null;
		if (File.Exists(path)) {
            // A cache hit is read through a file URI with WWW, so reading from disk follows the
            // same steps as a download.
            target = Uri.UriSchemeFile + Uri.SchemeDelimiter + path;
            this.www = new WWW(target);
			yield return this.www;

			if (this.www.isDone) {
				if (string.IsNullOrEmpty(this.www.error)) {
					this.www.LoadImageIntoTexture(this.texture);
					if (image != null) {
						image.sprite = Sprite.Create(this.texture, new Rect(0, 0, this.texture.width, this.texture.height), new Vector2(this.texture.width/2, this.texture.height/2));
					}
				}
			}
			if (!string.IsNullOrEmpty(this.www.error)) {
				Debug.Log(this.www.error);
			}
		}
		else {
            WWW www = new WWW(url);
            yield return www;

            if (www.isDone) {
                if (string.IsNullOrEmpty(www.error)) {
                    www.LoadImageIntoTexture(this.texture);
                    if (image != null) {
                        image.sprite = Sprite.Create(this.texture, new Rect(0, 0, this.texture.width, this.texture.height), new Vector2(this.texture.width/2, this.texture.height/2));
                    }

                    if (!File.Exists(path)) {
                        // Write to file
                        Texture2D tex = www.texture;
                        string folder = cachePath != null ? cachePath : string.Empty;
                        Global.SaveTextureToFile(tex, folder, filename);
                        Destroy(tex);
                    }
                }
            }
            if (!string.IsNullOrEmpty(www.error)) {
                Debug.Log(www.error);
            }
        }
    }

    /// <summary>
    /// Hands the texture to theDelegate instead of setting the Image; a null url reports null at
    /// once.
    /// </summary>
    public IEnumerator DownloadImageCoroutine(string url, string imageCachePath, OnDownloadImageComplete theDelegate, bool forceDownload = false) {
        if (url == null) {
            if (theDelegate != null) {
                theDelegate(null);
            }
            yield break;
        }

		if (this.www != null) {
			this.www.Dispose();
			this.www = null;
		}

		string filename = null;
		// Unlike LoadTextureFromCacheOrDownload, a slash is inserted after persistentDataPath, so
		// imageCachePath needs only a trailing separator.
		string path = imageCachePath != null ? Application.persistentDataPath + "/" + imageCachePath : string.Empty;
		try {
			filename = new System.Uri(url).Segments.Last();
			path = path != null ? path + filename : null;
		}
		catch (UriFormatException e) {
			Debug.LogError(e.Message);
		}

        string target = null;
        // forceDownload skips reading the cache; the download then saves only when no cached file
        // exists, so an existing file is not overwritten.
        if (!forceDownload && File.Exists(path)) {
			target = Uri.UriSchemeFile + Uri.SchemeDelimiter + path;
			this.www = new WWW(target);
			yield return this.www;

			if (this.www.isDone && this.www.error == null) {
				if (theDelegate != null) {
					theDelegate(this.www.texture);
				}
			}
		}
		else {
            WWW www = new WWW(url);
            yield return www;

            if (www.isDone && www.error == null) {
                if (!File.Exists(path)) {
					string flder = imageCachePath != null ? imageCachePath : string.Empty;
					Texture2D tex = www.texture;
					Global.SaveTextureToFile(tex, flder, filename);
					Destroy(tex);
                }

                if (theDelegate != null) {
                    theDelegate(www.texture);
                }
            }
            else {
				// On a failed download, the URL and error are logged and the callback gets null.
				Debug.LogError(url);
				Debug.LogError(www.error);

				if (theDelegate != null) {
                    theDelegate(null);
                }
            }
        }
    }

    public delegate void OnDownloadImageComplete(Texture2D tex);
    /// <summary>
    /// Bmp and Gif are recognised but get no texture in LoadTextureFromCacheOrDownload.
    /// </summary>
    private enum ImageFormat { Unknown, Bmp, Gif, Jpeg, Png };
}
