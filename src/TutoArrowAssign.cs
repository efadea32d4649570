/*
 * Moves the arrow in a straight line from start to end once every length seconds, then snaps it
 * back to the start. Init must run before the first Update; for example, length 2 at time 3 gives
 * the midpoint.
 */
using UnityEngine;

public class TutoArrowAssign : MonoBehaviour
{
	public float length;
	
	Vector2 endPosition, startPosition;
    RectTransform rt;
	
	public void Init(Vector2 startPositionIn, Vector2 endPositionIn)
	{
        startPosition = startPositionIn;
        endPosition = endPositionIn;
        rt = GetComponent<RectTransform>();
    }

    public void Update()
    {
        var position = Time.time % length / length;
        rt.anchoredPosition = (1f - position) * startPosition + position * endPosition;
	}
}
