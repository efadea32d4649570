/*
 * Shows the average frame rate on the TextMeshPro text of its own object, refreshed every
 * updateInterval seconds.
 */
using UnityEngine;

public class FpsCounter : MonoBehaviour
{
    private float accum;
    private TMPro.TextMeshProUGUI display;
    private int frames;

    private float timeleft;
    public float updateInterval = 0.5F;

    internal void Start()
    {
        timeleft = updateInterval;
        display = GetComponent<TMPro.TextMeshProUGUI>();
    }

    internal void Update()
    {
        timeleft -= Time.deltaTime;
        // Adds up the per-frame rate scaled by timeScale and shows its mean; e.g. 30 frames at 60
        // FPS within 0.5 seconds show "60 FPS".
        accum += Time.timeScale / Time.deltaTime;
        ++frames;

        if (timeleft > 0.0f)
        {
            return;
        }
        var fps = accum / frames;
        string format = string.Format("{0:F0} FPS", fps);
        display.text = format;

        timeleft = updateInterval;
        accum = 0.0f;
        frames = 0;
    }
}
