/*
 * Lets a single touch either drag this object or rotate it. Dragging happens when the touch begins
 * on the object's own collider; otherwise the finger's movement rotates the object in world space.
 * A touch that begins over a UI element sets block, which stops both until a later touch begins
 * elsewhere.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TouchMove : MonoBehaviour {

	float rotationRate = 0.4f;

	float defalutOrthographicSize;
	float defalutFieldOfView;

	public float perspectiveZoomSpeed = 0.1f;        // The rate of change of the field of view in perspective mode.
	public float orthoZoomSpeed = 0.5f;        // The rate of change of the orthographic size in orthographic mode.

	float rotSpeed = 1.0f;

	float lowerlimit;
	float higherlimit;

	Vector3 TransformUp;
	Vector3 TransformRight;

	private bool isTouchMove = false;


	GameObject rotateHint;
	GameObject dragHint;

	public bool block;
	public bool reverseHorizontal;
	public bool enableDrag = true;


	void Start(){
		lowerlimit = this.gameObject.transform.localScale.x * 0.5f;
		higherlimit = this.gameObject.transform.localScale.x * 2.0f;

		TransformUp = transform.up;
		TransformRight = transform.right;

		_sensitivity = 0.4f;
		_rotation = Vector3.zero;
	}

	void OnDisable()
	{
	}

	void Update()
	{


		if(Input.touchCount > 0) {
			var touch = Input.GetTouch(0);
			// block is decided only when a touch begins, and it holds for that touch's whole life.
			if (touch.phase == TouchPhase.Began) {
				if (EventSystem.current.IsPointerOverGameObject(Input.GetTouch(0).fingerId))
			    {
					Debug.Log("Touched the UI");
					block = true;
				} else {
					block = false;
				}
			}
		}


		if(!block){

			if (Input.touchCount == 1) {

				Touch touch = Input.touches[0];
				if (touch.phase == TouchPhase.Began) {
					Ray ray = Camera.main.ScreenPointToRay( touch.position );
					RaycastHit hit;
					if ( Physics.Raycast( ray, out hit ) && hit.transform == transform ){
						isTouchMove = true;
						// Stores the object's screen depth so that later finger positions convert
						// to world points in that same depth plane.
						distanceToScreen = Camera.main.WorldToScreenPoint(gameObject.transform.position).z;
						dragPreviousWorldPosition = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y,distanceToScreen));

					}
				}

				if (touch.phase == TouchPhase.Moved) {
					if (isTouchMove == true && enableDrag) {

						var dragWorldPosition = Camera.main.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y,distanceToScreen));
						// The object moves by the change since the previous frame rather than
						// jumping to the finger's point, so the grab offset from its centre is
						// kept.
						var deltaWorldPosition = dragWorldPosition  - dragPreviousWorldPosition;
						transform.position += deltaWorldPosition;
						// With dragOnGround set, the local y is forced back to 0 after each move,
						// keeping the object on its parent's ground plane.
						if (dragOnGround == true) {
							Vector3 localPosition = transform.localPosition;
							if(dragOnGround){
								localPosition.y = 0;
							}
							transform.localPosition = localPosition;
						}
						dragPreviousWorldPosition = dragWorldPosition;
					} else {
						// A vertical swipe turns the object about world x and a horizontal swipe
						// about world y. At rate 0.4, a 10-pixel swipe turns 4 degrees. The
						// horizontal turn is mirrored when reverseHorizontal is set.
						transform.Rotate(-touch.deltaPosition.y*rotationRate, -touch.deltaPosition.x*rotationRate * ((reverseHorizontal == false) ? 1 : -1), 0, Space.World);
					}
				}

				if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) {
					// Clears drag mode, so the next touch must hit the object again before it can
					// drag.
					isTouchMove = false;
				}
			}  
		}   

    }

	public bool dragOnGround = false;

	private float distanceToScreen;
	private Vector3 dragPreviousWorldPosition;


	private Vector2 _touchReference;
	private Vector2 _touchOffset;
	private Vector3 _rotation;
	private float _sensitivity;

}
