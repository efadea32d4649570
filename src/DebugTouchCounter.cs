/*
 * Each frame, writes the current touch count to the first text child, which may be inactive.
 */
using UnityEngine;

using TMPro;

#pragma warning disable 108

public class DebugTouchCounter : MonoBehaviour
{
    private TextMeshProUGUI text;

    void Awake()
    {
        text = GetComponentsInChildren<TextMeshProUGUI>(true)[0];
    }

    void Update()
    {
        text.text = $"Touches :\n{Input.touchCount}";
    }
}
