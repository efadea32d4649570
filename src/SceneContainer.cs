/*
 * On Awake, hands this game object to SceneController.Instance as its container, skipping it when
 * Instance is null.
 */
using UnityEngine;

public class SceneContainer : MonoBehaviour
{
    internal void Awake()
    {
        if (SceneController.Instance != null)
        {
            SceneController.Instance.SceneContainer = gameObject;
        }
    }
}
