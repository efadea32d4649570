using UnityEngine;

public class Rotation : MonoBehaviour {

    public float rotationSpeed;

    // Update is called once per frame
    internal void Update () {
        // rotationSpeed is degrees per second about Z; deltaTime makes it frame-rate independent
        // and it stops when timeScale is 0.
        transform.Rotate (new Vector3 (0, 0, rotationSpeed * Time.deltaTime));
    }
}
