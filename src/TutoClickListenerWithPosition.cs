/*
 * Stores the screen position of each click before calling back, so the callback can read Position
 * from its sender.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TutoClickListenerWithPosition : TutoListener, IPointerClickHandler
{
    public Vector2 Position { get; private set; }

    public void OnPointerClick(PointerEventData eventData)
	{
        Position = eventData.position;
        callback(this, message);
	}
}
