/*
 * Counts the frames rendered over thirty seconds of game time and logs the average time per frame.
 * Update increments the shared counter, which the coroutine resets when a count starts.
 */
using System.Collections;
using UnityEngine;

public class CountFrames : MonoBehaviour {
	
  int frames = 0;

  public void Count() {
    StartCoroutine(CountInternal());
  }

  private IEnumerator CountInternal() {
    Debug.Log(TitanTime.TitanUtcNow().ToLongTimeString() + " started recording");
    float startTime = Time.realtimeSinceStartup;
    frames = 0;
    yield return new WaitForSeconds(30);
    float elapsedTime = Time.realtimeSinceStartup - startTime;
    // Converts seconds per frame to milliseconds: 30 s over 1800 frames gives about 16.7 ms.
    float timePerFrame = elapsedTime/frames * 1000;
    Debug.Log(string.Format("{0} frames, {1}ms per frame", frames, timePerFrame));
  }

  void Update() {
    frames++;
  }
}
