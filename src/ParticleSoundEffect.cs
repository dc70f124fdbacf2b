using System.Collections;
using UnityEngine;

/// <summary>
/// On a child of an AR model: plays the sound clip "Sounds/&lt;clipName&gt;" delay seconds after the
/// child is shown, once or looping, and stops it when the child is hidden.
/// </summary>
public class ParticleSoundEffect : MonoBehaviour
{
	public string clipName;
	public bool isLoop;
	public float delay;

	void OnEnable()
	{
		StartCoroutine(PlayAfterDelay());
	}

	void OnDisable()
	{
		AudioSource source = GetComponent<AudioSource>();
		if (source != null)
		{
			source.Stop();
		}
	}

	private IEnumerator PlayAfterDelay()
	{
		// The fields are set just after AddComponent, so they are read from the next frame on.
		yield return null;
		yield return new WaitForSeconds(delay);
		if (string.IsNullOrEmpty(clipName))
		{
			yield break;
		}
		AudioSource source = this.GetOrAddComponent<AudioSource>();
		source.playOnAwake = false;
		source.clip = Resources.Load<AudioClip>("Sounds/" + clipName);
		source.loop = isLoop;
		source.Play();
	}
}
