/*
 * Bobs the arrow up and down on a sine wave set by amplitude and speed, at x 0 and around yOffset.
 * Disabling it resets the position and clears yOffset, so the offset has to be set again after it
 * is re-enabled.
 */
using UnityEngine;

public class TutoArrowTwean : MonoBehaviour
{
    public float amplitude;
    public float speed;

    RectTransform rt;
    public float yOffset;

    internal void Start()
    {
        rt = GetComponent<RectTransform>();
    }

    internal void Update()
    {
        var yvalue = Mathf.Sin(Time.time * speed) * amplitude;
        rt.anchoredPosition = new Vector2(0, yvalue + yOffset);
    }

    internal void OnDisable()
    {
        if (rt != null)
        {
            rt.anchoredPosition = Vector2.zero;
        }
        yOffset = 0;
    }
}
