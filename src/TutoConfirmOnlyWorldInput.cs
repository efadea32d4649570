/*
 * Lets drags pan the camera, but treats a press with no drag as a tap and reports it only when the
 * tap lands on an object named BuildRoomConfirm.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TutoConfirmOnlyWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    CameraControl cameraControl;
    /// <summary>
    /// Set on pointer down and cleared when a drag begins, so a press that turns into a drag never
    /// counts as a tap.
    /// </summary>
    bool isTap;

    public void OnBeginDrag(PointerEventData eventData)
    {
        isTap = false;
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

    public void OnPointerDown(PointerEventData eventData)
    {
        isTap = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!isTap)
            return;

        List<RaycastResult> results = new List<RaycastResult>();
        // Raycasts through all UI raycasters at the release point. The loop stops at the first hit
        // with the matching name, so the confirm is reported once.
        EventSystem.current.RaycastAll(eventData, results);

        foreach (var item in results)
        {
            if (item.gameObject.name != "BuildRoomConfirm")
                continue;

            TutorialController.Instance.BuildRoomConfirmed();
            break;
        }
    }

    internal void Start()
    {
        cameraControl = CameraControl.Instance;
    }
}
