using UnityEngine;
using UnityEngine.SceneManagement;

public class ClearPref : MonoBehaviour
{

	// Use this for initialization
	void Start()
	{

			// Wipes every saved preference key each time this scene starts.
			PlayerPrefs.DeleteAll();

	}
	
	// Update is called once per frame
	void Update()
	{
    }
	
}
