/*
 * Turns pointer input on the star map into camera drags or taps on map items. Drag events go
 * straight to CameraControl. isTap is set on pointer down and cleared when a drag begins, and it
 * decides whether pointer up counts as a tap. A tap first raycasts the UI and acts on the first
 * floater whose image is opaque under the pointer, then falls back to physics raycasts for loyalty
 * rewards, locations and regions.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class StarmapWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
	//------------------------------------------------------------------------
	// mData
	//------------------------------------------------------------------------

	// Private
	private CameraControl cameraControl;
	/// <summary>
	/// True from pointer down until a drag begins; pointer up selects something only while it is
	/// still true.
	/// </summary>
	private bool isTap;

	//------------------------------------------------------------------------
	// OnBeginDrag()
	//------------------------------------------------------------------------
	public void OnBeginDrag(PointerEventData eventData)
	{
		cameraControl.OnBeginDrag(eventData);
		isTap = false;
	}

	//------------------------------------------------------------------------
	// OnDrag()
	//------------------------------------------------------------------------
	public void OnDrag(PointerEventData eventData)
	{
		cameraControl.OnDrag(eventData);
	}

	//------------------------------------------------------------------------
	// OnEndDrag()
	//------------------------------------------------------------------------
	public void OnEndDrag(PointerEventData eventData)
	{
		cameraControl.OnEndDrag(eventData);
	}

	//------------------------------------------------------------------------
	// OnPointerDown()
	//------------------------------------------------------------------------
	public void OnPointerDown(PointerEventData eventData)
	{
		if (StarmapUi.Instance != null)
		{
			// Any press closes open overlays, before it is known whether it becomes a tap or a
			// drag.
			StarmapUi.Instance.CloseAllOverlays();
		}
		ExpeditionUi.Instance.CloseAllOverlays();
		isTap = true;
	}

	//------------------------------------------------------------------------
	// OnPointerUp()
	//------------------------------------------------------------------------
	public void OnPointerUp(PointerEventData eventData)
	{
		// Try to select a location
		if (isTap)
		{
			// Casting Rays to UI elements
			List<RaycastResult> uiRaycasts = new List<RaycastResult>();
			EventSystem.current.RaycastAll(eventData, uiRaycasts);

			// Iterating over results of the raycast
			foreach (RaycastResult raycast in uiRaycasts)
			{
				// Checking if location button has been clicked
				Transform floaterParent = raycast.gameObject.transform.parent;
				// Location floaters sit two levels above the hit graphic, so both parents are
				// null-checked before looking there.
				LocationFloater locationFloater = (floaterParent != null && floaterParent.parent != null) ? floaterParent.parent.GetComponent<LocationFloater>() : null;
				// A hit on a transparent part of the floater image is not taken as a location
				// click, and the region check and later results are tried instead.
				if (locationFloater != null && CheckPixelTransparency(raycast.gameObject, eventData.position))
				{
					locationFloater.Clicked();
					return;
				}

				// Checking if a region button has been clicked
				RegionFloater regionFloater = raycast.gameObject.transform.parent.GetComponent<RegionFloater>();
				if (regionFloater != null && CheckPixelTransparency(raycast.gameObject, eventData.position))
				{
					regionFloater.Clicked();
					return;
				}
			}

			// Casting Rays to Collider elements
			RaycastHit[] raycasts = Physics.RaycastAll(CameraControl.Instance.Camera.ScreenPointToRay(eventData.position));
			foreach (RaycastHit raycast in raycasts)
			{
				// Checking if loyalty reward location has been clicked
				LoyaltyRewardLocation loyaltyRewardLocation = raycast.collider.GetComponent<LoyaltyRewardLocation>();
				if (loyaltyRewardLocation != null)
				{
					loyaltyRewardLocation.Collect();
					return;
				}

				// Checking if location icon has been clicked
				StarmapLocation starmapLocation = raycast.collider.GetComponent<StarmapLocation>();
				if (starmapLocation != null)
				{
					// When Clicked returns false, the region on the same collider and later hits
					// are still checked.
					if (starmapLocation.Clicked())
					{
						CommonUi.Instance.PlayButtonSound();
						return;
					}
				}
				
				// Checking if region has been clicked
				StarmapRegion starmapRegion = raycast.collider.GetComponent<StarmapRegion>();
				if (starmapRegion != null)
				{
					starmapRegion.Clicked();
					return;
				}
			}
		}
	}

	//------------------------------------------------------------------------
	// Start()
	//------------------------------------------------------------------------
	void Start()
	{
		// Cached once here and used by every drag handler.
		cameraControl = CameraControl.Instance;
	}

	//------------------------------------------------------------------------
	// CheckPixelTransparency
	//------------------------------------------------------------------------
	private static bool CheckPixelTransparency(GameObject target, Vector2 pos)
	{
		Vector2 localCursor;
		RectTransform rect = target.GetComponent<RectTransform>();
		if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, pos, CameraControl.Instance.Camera, out localCursor))
		{
			return false;
		}
		// localCursor is measured from the rect's pivot, and adding 0.5 maps it to 0..1 for a
		// centred pivot. For example, width 100 and x 25 give 0.75, which on a 64-pixel texture
		// samples column 48.
		float pivotX = (localCursor.x) / rect.rect.width + 0.5f;
		float pivotY = (localCursor.y) / rect.rect.height + 0.5f;
		var texture2D = target.GetComponent<UnityEngine.UI.Image>().sprite.texture;
		int texX = Mathf.FloorToInt(pivotX * texture2D.width);
		int texY = Mathf.FloorToInt(pivotY * texture2D.height);
		// Pixels with alpha 0.01 or less count as empty. GetPixel needs the texture to be
		// readable.
		return texture2D.GetPixel(texX, texY).a > 0.01f;
	}
}
