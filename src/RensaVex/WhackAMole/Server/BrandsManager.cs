/*
 * Holds the brand list from the server config. SetBrands clears the three maps keyed by brand id,
 * fills names and image URLs (baseUrl plus each url) and starts one image download per brand on a
 * shared temporary GameObject. Each finished download adds its texture. When there are as many
 * textures as names, the downloader object is destroyed and ready becomes true. GameManager reads
 * brandTextures to show the image of the brand behind each hit.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;

namespace RensaVex.WhackAMole.Server
{
	public class BrandsManager : MonoBehaviour
	{
		private Dictionary<string, Texture2D> _brandTextures;
		private Dictionary<string, string> _brandNames;
		private Dictionary<string, string> _brandImageUrls;

		private GameObject downloaderObject;
		
		public bool ready
		{
			get;
			private set;
		}
		
		public Dictionary<string, Texture2D> brandTextures
		{
			get
			{
				if (_brandTextures == null)
				{
					_brandTextures = new Dictionary<string, Texture2D>();
				}
				return _brandTextures;
			}
		}

		public Dictionary<string, string> brandNames
		{
			get
			{
				if (_brandNames == null)
				{
					_brandNames = new Dictionary<string, string>();
				}
				return _brandNames;
			}
		}

		public Dictionary<string, string> brandImageUrls
		{
			get
			{
				if (_brandImageUrls == null)
				{
					_brandImageUrls = new Dictionary<string, string>();
				}
				return _brandImageUrls;
			}
		}

		private int version = -1;

		private void ClearBrandList()
		{
			brandNames.Clear();
			brandTextures.Clear();
			brandImageUrls.Clear();
		}

		public void SetBrands(string baseUrl, JSONArray jsonArray, int version)
		{
			if(this.version == version){
				ready = true;
			}
			ready = false;

			ClearBrandList();

			foreach (JSONNode brand in jsonArray)
			{
				string id = brand["id"].Value;
				var name = brand["name"].Value;
				var imageUrl = baseUrl + brand["url"].Value;
				
				// Dictionary.Add throws on a repeated key, so brand ids must be unique within one
				// list.
				brandNames.Add(id, name);
				brandImageUrls.Add(id, imageUrl);
				
				if(downloaderObject == null){
					downloaderObject = new GameObject("whack-a-mole brand image downloader");
				}

				var downloader = downloaderObject.AddComponent<WebImageBehaviour>();
				// id is declared inside the loop body, so each callback stores its texture under
				// its own brand's id.
				StartCoroutine(downloader.DownloadImageCoroutine(imageUrl, "whack-a-mole_brand-image-cache", (tex) => {
					brandTextures.Add(id, tex);
					if(checkAllDownloadCompleted()){
						if(downloaderObject != null){
							Destroy(downloaderObject);
						}
						ready = true;
					}
				}, true));
			}
		}

		bool checkAllDownloadCompleted(){
			// With an empty brand array no download starts, so ready stays false.
			return brandNames.Count == brandTextures.Count;
		}
	}
}
