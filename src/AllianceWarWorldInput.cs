/*
 * Turns pointer input on the war view into camera drags or ship taps: drag events go to the
 * camera, and a press that ends without a drag raycasts into the scene.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AllianceWarWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
	/// <summary>
	/// Set on pointer down and cleared when a drag begins, so releasing after a drag selects
	/// nothing.
	/// </summary>
	bool isTap;

	public void OnBeginDrag(PointerEventData eventData)
	{
		CameraControl.Instance.OnBeginDrag(eventData);
		isTap = false;
	}

	public void OnDrag(PointerEventData eventData)
	{
		CameraControl.Instance.OnDrag(eventData);
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		CameraControl.Instance.OnEndDrag(eventData);
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		isTap = true;
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		if (!isTap) return;

		Ray ray = CameraControl.Instance.Camera.ScreenPointToRay(eventData.position);
		RaycastHit[] hits = Physics.RaycastAll(ray);
		// Only the first hit in the array carrying an AllianceWarLocation is clicked.
		for (int i = 0; i < hits.Length; i++)
		{
			AllianceWarLocation hit = hits[i].collider.GetComponent<AllianceWarLocation>();
			if (hit != null)
			{
				hit.Clicked();
				return;
			}
		}
	}
}
