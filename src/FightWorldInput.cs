/*
 * Connects pointer input on the fight world to the camera and the fight UI. Drag events pass
 * straight to CameraControl, and any pointer press cancels a pending retreat. A release counts as
 * a world click only if no drag happened since the last release and no multi-touch is in effect.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class FightWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler {
	
	private CameraControl cameraControl;
	/// <summary>
	/// Set when a press arrives with more than one touch down. It clears only on a release that
	/// leaves exactly one touch, so lifting the fingers of a pinch does not produce world clicks.
	/// </summary>
	private bool doubleTouching = false;
	private FightUi fightUi;
	/// <summary>
	/// Set by OnBeginDrag and cleared on every release, so the release that ends a camera drag is
	/// not treated as a click.
	/// </summary>
	private bool isDrag = false;
	
	internal void Start () {
		cameraControl = CameraControl.Instance;
		fightUi = GetComponentInParent<FightUi>();
	}
	
	public void OnBeginDrag (PointerEventData eventData) {
		cameraControl.OnBeginDrag(eventData);
		isDrag = true;
	}
	
	public void OnDrag (PointerEventData eventData) {
		cameraControl.OnDrag(eventData);
	}

	public void OnEndDrag (PointerEventData eventData) {
		cameraControl.OnEndDrag(eventData);		
	}
	
	public void OnPointerDown(PointerEventData eventData){
		fightUi.CancelRetreat();
		if(Input.touchCount > 1){
			doubleTouching = true;
		}
	}
	
	public void OnPointerUp(PointerEventData eventData){
		if(!isDrag && !doubleTouching){
			fightUi.WorldClicked(eventData);
		}
		isDrag = false;
		
		if(Input.touchCount == 1){
			doubleTouching = false;
		}
	}
}
