using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Keeps the last maxLines log lines and shows them in its text while Properties.onScreenLog is
/// set (a debug aid; a live build turns the flag off).
/// </summary>
public class OnScreenLog : MonoBehaviour
{
    public static OnScreenLog Instance { get; private set; }

    public int maxLines = 20;
    public TextMeshProUGUI logText;

    private readonly Queue<string> lines = new Queue<string>();

    internal void Awake()
    {
        Instance = this;
    }

    public void Log(string message)
    {
        lines.Enqueue(message);
        while (lines.Count > maxLines)
        {
            lines.Dequeue();
        }
        bool show = Properties.instance != null && Properties.instance.onScreenLog;
        if (logText != null)
        {
            logText.gameObject.SetActive(show);
            logText.text = string.Join("\n", lines.ToArray());
        }
    }
}
