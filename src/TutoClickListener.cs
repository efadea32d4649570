/*
 * Passes each click on this object to the callback once Init has set one.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TutoClickListener : TutoListener, IPointerClickHandler
{
    public void OnPointerClick(PointerEventData eventData)
	{
        if (callback != null)
        {
            callback(this, message);
        }
	}
}
