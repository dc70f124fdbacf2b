/*
 * Scrolls queued name-and-image banners from right to left across this RectTransform, one after
 * another. Enqueue builds a hidden item and queues it. Each frame, Update moves the playing items
 * and removes those whose right edge has passed the left edge. It starts the next queued item only
 * when every moving item's right edge is left of the safe bound. Start must run before Enqueue,
 * because Start creates the queue and list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace RensaVex.WhackAMole.Server
{
	public class Soumatou : MonoBehaviour {
	
		public GameObject itemPrefab;
	
		Queue<SoumatouItem> queue;
		List<SoumatouItem> movingItems;
		RectTransform rectTransform;
	
		public float safeZonePortion;
		public float moveDuration;
	
		Vector3 startPosition;
		float safeZoneBound;
		float speed;
	
		void Start() {
			queue = new Queue<SoumatouItem>();
			movingItems = new List<SoumatouItem>();
			rectTransform = GetComponent<RectTransform>();
	
			Rect r = rectTransform.rect;
	
			// Items cross the full width in moveDuration seconds. For example, a width of 800 and
			// a duration of 4 give 200 units per second.
			speed = r.width / moveDuration;
			// For example, x = -400, width 800 and portion 0.25 give a bound of -400 + 600 = 200.
			safeZoneBound = r.x + r.width * (1.0f - safeZonePortion);
			startPosition = new Vector3(r.x + r.width, r.y + 0.5f * r.height, 0.0f);
		}
	
		public void Enqueue(string displayName, Texture2D tex) {
			GameObject go = Instantiate(itemPrefab);
			go.transform.SetParent(transform);
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.transform.localScale = Vector3.one;
			SoumatouItem item = go.GetComponent<SoumatouItem>();
			item.Set(displayName, tex);
			item.Ready();
			queue.Enqueue(item);
		}
	
		void StartPlay(SoumatouItem item) {
			RectTransform rt = item.GetComponent<RectTransform>();
			// Offsetting by width × pivot.x puts the item's left edge on the rect's right edge.
			item.transform.localPosition = startPosition + new Vector3(rt.rect.width * rt.pivot.x, 0.0f, 0.0f);
			Debug.Log(item.transform.localPosition.ToString());
			item.Play();
			movingItems.Add(item);
		}
	
		void Completed(SoumatouItem item) {
			movingItems.Remove(item);
			item.Completed();
			Destroy(item.gameObject);
		}
	
		void Update() {
			bool insafe = true;
			List<SoumatouItem> completed = new List<SoumatouItem>();
			foreach(SoumatouItem item in movingItems) {
				// Unscaled time keeps items moving even when Time.timeScale is zero.
				item.transform.Translate(new Vector3(-speed * Time.unscaledDeltaTime, 0.0f, 0.0f));
				RectTransform rt = item.GetComponent<RectTransform>();
				float bound = rt.localPosition.x + (1.0f - rt.pivot.x) * rt.rect.width;
				if (bound > safeZoneBound) insafe = false;
				if (bound < rectTransform.rect.x) completed.Add(item);
			}
			// Items are removed after the loop, because changing movingItems inside its foreach
			// would throw.
			foreach(SoumatouItem item in completed) {
				Completed(item);
			}
			if (queue.Count > 0) {
				if (insafe) StartPlay(queue.Dequeue());
			}
		}
	}
}
