/*
 * Routes level editor pointer events between moving the selected room and moving the camera. A
 * single-finger drag that starts on the already selected room moves that room, snapped to the
 * grid; other drags, and any second finger, go to CameraControl. A tap without a drag selects the
 * room under the finger on release and shows or hides the edit panel. Start must run before events
 * arrive, because it fetches the camera, ship and UI references.
 */
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class LevelEditorWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public GameObject editRoomPanel;
    private CameraControl cameraControl;
    private bool isDraggingRoom;
    private int roomDragPointerId;
    private bool isTap;
    private LevelEditorUi levelEditorUi;
    private Vector3 offsetToSelected;
    private TextMeshProUGUI roomText;
    private LevelEditorShip ship;
    private int touchCount;
    private Room touchedOnGestureStart;

    public Room Selected { get; private set; }

    public void OnBeginDrag(PointerEventData eventData)
    {
        isTap = false;

        // Dragging a room requires that a tap has already selected it and that the gesture started
        // on it; the offset keeps the grabbed point of the room under the finger.
        if (Selected != null && Selected == touchedOnGestureStart && touchCount == 1)
        {
            isDraggingRoom = true;
            roomDragPointerId = eventData.pointerId;
            offsetToSelected = cameraControl.ScreenToWorldPoint(eventData.position) - Selected.transform.position;
        }

        // A second finger goes to the camera even while a room is being dragged, so it can start a
        // pinch.
        if (touchCount > 1 || !isDraggingRoom)
        {
            cameraControl.OnBeginDrag(eventData);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!isDraggingRoom || eventData.pointerId != roomDragPointerId)
        {
            cameraControl.OnDrag(eventData);
            return;
        }

        if (isDraggingRoom && touchCount == 1)
        {
            Vector3 oldPosition = Selected.transform.position;
            Selected.transform.position = cameraControl.ScreenToWorldPoint(eventData.position) - offsetToSelected;
            Selected.gameObject.SnapToGrid();

            // Corridors are rebuilt only when snapping put the room in a different position.
            if (Selected.transform.position != oldPosition)
            {
                Selected.UpdateGridPosition();

                ship.Ship.CorridorPathfinder.MustUpdate();
                ship.Ship.UpdateCorridors(true);
            }
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!isDraggingRoom || eventData.pointerId != roomDragPointerId)
        {
            cameraControl.OnEndDrag(eventData);
            return;
        }

        if (isDraggingRoom && Selected != null)
        {
            Selected.UpdateGridPosition();
            ship.Ship.CorridorPathfinder.MustUpdate();
        }

        isDraggingRoom = false;
        // After release, every room is revalidated and corridors are rebuilt once with false.
        ship.Ship.ValidateAllRooms(true, true, true);
        ship.Ship.UpdateCorridors(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Taken from Input.touchCount, so a tap needs exactly one active touch.
        touchCount = Input.touchCount;

        if (touchCount == 1)
        {
            isTap = true;

            if (ship.Ship.Loaded)
            {
                touchedOnGestureStart = ship.Ship.GetRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));
            }
        }
        else
        {
            isTap = false;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        touchCount = Input.touchCount;

        if (!ship.Ship.Loaded) return;
        if (!isTap) return;

        levelEditorUi.browser.SetActive(false);

        // Clears the previous selection first; tapping empty space leaves nothing selected and
        // hides the edit panel.
        if (Selected != null)
        {
            Selected.BuildRoom.Deselect();
            Selected = null;
        }

        Room room = ship.Ship.GetRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));

        Selected = room;

        if (Selected != null)
        {
            Selected.BuildRoom.Select();
        }

        UpdateRoomText();
        
        editRoomPanel.SetActive(Selected != null);
    }

    private void Start()
    {
        cameraControl = CameraControl.Instance;
        ship = GetComponentInParent<LevelEditorUi>().editorShip;
        roomText = transform.parent.Find("RoomText").GetComponent<TextMeshProUGUI>();
        levelEditorUi = GetComponentInParent<LevelEditorUi>();
    }

    public void UpdateRoomText()
    {
        if (Selected != null)
        {
            roomText.text = string.Format("{0} - lvl {1}", Selected.data.roomType, Selected.data.upgradeLevel);
        }
        else
        {
            roomText.text = string.Empty;
        }
    }
}
