/*
 * Resizes a BoxCollider, added if missing, to enclose the renderer bounds of an object and its
 * children.
 */
using UnityEngine;
public class ColliderToFit : MonoBehaviour
{
	
	private void FitColliderToChildren (GameObject parentObject)
	{
		BoxCollider collider = parentObject.GetComponent<BoxCollider> ();
		if (collider == null) {
			collider = parentObject.AddComponent<BoxCollider> ();
		}
		Bounds bounds = new Bounds (Vector3.zero, Vector3.zero);
		// The first renderer seeds the bounds, which keeps the origin out of the box.
		bool initialized = false;
		Renderer[] renders = parentObject.GetComponentsInChildren<Renderer> ();
		foreach (Renderer render in renders) {
			if (initialized) {
				bounds.Encapsulate (render.bounds);
			} else {
				bounds = render.bounds;
				initialized = true;
			}
		}
		if (initialized) {
			// Renderer bounds are in world space, so the center is offset by the object's
			// position.
			collider.center = bounds.center - parentObject.transform.position;
			collider.size = bounds.size;
		} else {
			collider.center = collider.size = collider.size = Vector3.zero;
		}
	}
}
