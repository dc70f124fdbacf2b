/*
 * At each tap that hits a 3D surface, spawns a CubePrefab copy under Container with a random
 * colour, sized by Scale and placed half a unit off the surface along its normal.
 */
using System;
using UnityEngine;
using TouchScript.Gestures;
using TouchScript.Hit;

public class TapSpawner : MonoBehaviour {
	public Transform CubePrefab;
	public Transform Container;
	public float Scale = 0.5f;
	
	void OnEnable() {
		GetComponent<TapGesture>().Tapped += tappedHandler;
	}
	
	void OnDisable() {
		GetComponent<TapGesture>().Tapped -= tappedHandler;
	}
	
	private void tappedHandler(object sender, EventArgs e)
	{
		var gesture = sender as TapGesture;
		ITouchHit hit;
		gesture.GetTargetHitResult(out hit);
		var hit3d = hit as ITouchHit3D;
		if (hit3d == null) return;
		
		var color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
		var cube = Instantiate(CubePrefab);
		cube.parent = Container;
		cube.name = "Cube";
		// The prefab's x scale is used for all three axes. With prefab x = 2 and Scale = 0.5, the
		// cube gets a uniform scale of 1.
		cube.localScale = Vector3.one * Scale * cube.localScale.x;
		cube.position = hit3d.Point + hit3d.Normal * 0.5f;
		cube.GetComponent<Renderer>().material.color = color;
	}

}
