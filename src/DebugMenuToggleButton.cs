/*
 * Registers itself as Instance and hides itself unless debugging is enabled.
 */
using UnityEngine;

#pragma warning disable 108

public class DebugMenuToggleButton : MonoBehaviour
{
    public static DebugMenuToggleButton Instance { get; private set; }

    void Awake()
    {
        Instance = this;
        gameObject.SetActive(Properties.instance.debugEnabled);
    }
}
