using UnityEngine;
using TouchScript.Gestures;

public class TapBreaker : MonoBehaviour {
	
	public float Power = 10f; 
	
	Vector3[] directions = new [] {
		new Vector3(1, -1, 1), // front bottom left
		new Vector3(-1, -1, 1), // front bottom right
		new Vector3(-1, -1, -1), // rear bottom right
		new Vector3(1, -1, -1), // rear bottom left
		new Vector3(1, 1, 1), // front top left
		new Vector3(-1, 1, 1), // front top right
		new Vector3(-1, 1, -1), // rear top right
		new Vector3(1, 1, -1), // rear top left
	};
	
	void OnEnable() {
		GetComponent<TapGesture>().Tapped += tappedHandler;
	}
	
	void OnDisable() {
		GetComponent<TapGesture>().Tapped -= tappedHandler;
	}
	
	private void tappedHandler(object sender, System.EventArgs e)
	{
		// Each break halves the scale, so a cube of 1 splits down to 0.0625 and its 0.03125 pieces
		// no longer break.
		if (transform.localScale.x > 0.05f) {
			var color = new Color(Random.value, Random.value, Random.value);
			for (var i = 0; i < 8; i++) {
				// Cloning this object copies this component too, so every piece can be broken
				// again.
				var newObj = Instantiate(gameObject) as GameObject;
				var t = newObj.transform;
				t.parent = transform.parent;
				t.name = "Cube";
				t.localScale = 0.5f * transform.localScale;
				// Dividing by 4 puts each piece at ±0.25 on every local axis, the centre of one
				// octant.
				t.position = transform.TransformPoint(directions[i]/4);
				t.GetComponent<Rigidbody>().AddForce(Power * Random.insideUnitSphere, ForceMode.VelocityChange);
				t.GetComponent<Renderer>().material.color = color;
			}
			Destroy(gameObject);
		}
	}
}
