using UnityEngine;
using System.Collections;

/// <summary>
/// The basketball. A tap throws it out of the shooter's hands (shooter: this ball's parent) into
/// the model; after resetTime it is back in the hands. AugmentedRealityPanel sets model and shooter.
/// </summary>
public class Shooter : MonoBehaviour
{
	public GameObject model;
	public GameObject shooter;
	public Vector3 force = new Vector3(0, 5, 5);
	public float resetTime = 2f;

	private bool flying;

	void Update()
	{
		if (Input.GetMouseButtonDown(0) && !flying)
		{
			StartCoroutine(Shoot());
		}
	}

	IEnumerator Shoot()
	{
		flying = true;
		Vector3 startPosition = transform.localPosition;
		Rigidbody ball = GetComponent<Rigidbody>();
		transform.SetParent(model.transform);
		ball.isKinematic = false;
		ball.AddForce(shooter.transform.rotation * force, ForceMode.Impulse);
		yield return new WaitForSeconds(resetTime);
		ball.isKinematic = true;
		ball.velocity = Vector3.zero;
		transform.SetParent(shooter.transform);
		transform.localPosition = startPosition;
		flying = false;
	}
}
