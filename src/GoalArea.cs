using UnityEngine;

/// <summary>
/// The hoop's trigger: counts every thrown ball (the Shooter) that drops through it.
/// </summary>
public class GoalArea : MonoBehaviour
{
	public int goals;

	public void OnTriggerEnter(Collider other)
	{
		if (other.GetComponent<Shooter>() != null)
		{
			goals++;
		}
	}
}
