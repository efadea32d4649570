/*
 * Spins the object about Z in 45-degree steps. Update starts one coroutine, which turns the object
 * and then waits 0.1 × Time.timeScale seconds, repeating while the object stays active.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RotateScript : MonoBehaviour {

    bool rotating = false;

    // Use this for initialization
    void Start () {
        rotating = false;
    }

    void OnEnable() {
        // Deactivating the object stops its coroutines, so the flag is cleared to let Update start
        // a new one.
        rotating = false;
    }

    // Update is called once per frame
    void Update () {
		if (!rotating)
        {
            StartCoroutine(rotate());
            rotating = true;
        }
	}

    IEnumerator rotate()
    {
        while (gameObject.activeSelf)
        {
            gameObject.transform.Rotate(new Vector3(0f, 0f, -45f));
            yield return new WaitForSeconds(0.1f * Time.timeScale);
        }
    }
}
