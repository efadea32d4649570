/*
 * Keeps its object active only when debugging is enabled, hiding it again if anything activates
 * it.
 */
using UnityEngine;

public class OnlyInDebug : MonoBehaviour {

	void Awake() {
        Set(Properties.instance.debugEnabled);
    }

    public void Set(bool set) {
        gameObject.SetActive(set);
    }

    void OnEnable() {
        if (!Properties.instance.debugEnabled) {
            gameObject.SetActive(false);
        }
    }

}
