using UnityEngine;
using UnityEngine.SceneManagement;

public class AutoLoad : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
    // The scene must be listed in build settings under this exact name.
    SceneManager.LoadScene("Common");
	}
}
