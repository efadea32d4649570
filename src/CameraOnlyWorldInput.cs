/*
 * Passes begin, ongoing and end drag events on this object straight to the shared CameraControl
 * instance, which Start looks up; a drag arriving before Start has no target yet.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CameraOnlyWorldInput : MonoBehaviour , IDragHandler, IBeginDragHandler, IEndDragHandler{

	private CameraControl cameraControl;

    public void OnBeginDrag(PointerEventData eventData)
    {
        cameraControl.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        cameraControl.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        cameraControl.OnEndDrag(eventData);
    }

    // Use this for initialization
    void Start ()
    {
	    cameraControl = CameraControl.Instance;
	}
}
