/*
 * Turns pointer gestures in the ship-building view into room selection, room dragging or camera
 * movement. A one-finger press records the room under the finger. A drag that starts on the room
 * that is already selected moves that room; other drags go to CameraControl. Drag moves only set a
 * flag, so LateUpdate validates the dragged room at most once per frame, restoring the door
 * placements captured when the drag began before checking the whole ship. A tap with no drag is
 * offered first to UI hits (build confirm buttons, floaters) and otherwise selects the room under
 * it, attaching arrow and module-range indicators; Init must run before any gesture.
 */
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class BuildWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public Transform arrow2X2Prefab;
    public Transform arrow3X3Prefab;
    public Transform arrowPrefab;
	public EditRoomPanel editRoomPanelPrefab;
	public ParticleSystem moduleRangePrefab;
    /// <summary>
    /// One particle ellipse, created in Init and shared by every selection; it is reparented onto
    /// whichever module room is selected.
    /// </summary>
    ParticleSystem moduleRangeInstance;
	
    /// <summary>
    /// Door-arrow groups created once in Init; PlaceArrows and Deselect move them between rooms
    /// instead of recreating them.
    /// </summary>
    Transform arrow2X2;
    Transform arrow3X3;

    CameraControl cameraControl;
    /// <summary>
    /// True only when the press began with exactly one touch and no drag has begun since;
    /// OnPointerUp ignores every other gesture.
    /// </summary>
    bool isTap;
    /// <summary>
    /// Last snapped position that passed validation; on release the room returns here if its final
    /// spot is invalid.
    /// </summary>
    Vector3 lastValidPos;
    /// <summary>
    /// Set by OnDrag and cleared by ValidateDraggedRoomPos, so several drag events in one frame
    /// cost a single validation in LateUpdate.
    /// </summary>
    bool mustValidateDraggedRoom;
    /// <summary>
    /// Keeps the grab point under the finger: grabbing 1 unit right of the room's centre keeps the
    /// centre 1 unit left of the finger throughout the drag.
    /// </summary>
    Vector3 offsetToSelected;

    bool[,] openspaceGrid;

    BuildShip playerBuildShip;
    TextMeshProUGUI roomInfoText;
    BuildRoom touchedOnGestureStart;
    
    public BuildRoom Selected { get; private set; }
    public bool BuildRoomMode { get; set; }
    public bool IsDraggingRoom { get; private set; }
    public BuildConfirmReceiver confirmReceiver { get; set; }

    public void OnBeginDrag(PointerEventData eventData)
    {
        var touches = Input.touchCount;

        isTap = false;

        // A room drag needs the press to land on the room that is already selected, so the first
        // tap selects a room and a later gesture moves it.
        if (Selected != null && Selected == touchedOnGestureStart && touches == 1)
        {
            IsDraggingRoom = true;

            playerBuildShip.FreezeCrew();

            playerBuildShip.BuildGridContainer.gameObject.SetActive(true);

            InitOpenSpaceGrid();

            offsetToSelected = cameraControl.ScreenToWorldPoint(eventData.position) - Selected.transform.position;
            lastValidPos = Selected.transform.position;

            // The room starts at its current, accepted spot, so the grid is first drawn as valid.
            playerBuildShip.ColorBuildGrid(Selected.Room, true);

            // Snapshot of every room's door placement; ResetDoorsAndValidatePosition looks each
            // room up here, so the snapshot must be taken before any validation of this drag.
            initialRoomRotations.Clear();
            foreach (var room in SceneController.Instance.PlayerShip.Rooms)
            {
                initialRoomRotations.Add(room, room.data.doorPlacement);
            }
        }
        if (touches > 1 || (!IsDraggingRoom))
        {
            cameraControl.OnBeginDrag(eventData);
        }
    }

    readonly Dictionary<Room, int> initialRoomRotations = new Dictionary<Room, int>();

    public void OnDrag(PointerEventData eventData)
    {
        if (!IsDraggingRoom)
        {
            cameraControl.OnDrag(eventData);
            return;
        }

        var touches = Input.touchCount;

        // While a second finger is down the room stays still.
        if (touches != 1)
            return;

        var originalPosition = Selected.transform.position;
        Selected.transform.position = cameraControl.ScreenToWorldPoint(eventData.position) - offsetToSelected;
        Selected.gameObject.SnapToGrid();

        // SnapToGrid can leave the room where it was when the finger moves less than a cell, and
        // then no validation is scheduled.
        if (Selected.transform.position != originalPosition)
        {
            mustValidateDraggedRoom = true;

            playerBuildShip.CleanBuildGrid();
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!IsDraggingRoom)
        {
            cameraControl.OnEndDrag(eventData);
            return;
        }
            
        if (IsDraggingRoom && Selected != null)
        {
            Selected.PlaySelectionSound();
            // Final check with saving enabled; an invalid spot is reverted to lastValidPos inside
            // this call.
            ValidateDraggedRoomPos(false);
            
            // Outside BuildRoomMode the room already exists, so its new place is sent through
            // MoveRoomNetwork; in build mode the confirm and cancel buttons handle the result.
            if (!BuildRoomMode)
            {
                StartCoroutine(playerBuildShip.Ship.MoveRoomNetwork(Selected.Room));
                Selected.PlaySelectionSound();
            }

            playerBuildShip.BuildGridContainer.gameObject.SetActive(false);

            playerBuildShip.UnfreezeCrew();
        }

        IsDraggingRoom = false;
    }
        
    public void OnPointerDown(PointerEventData eventData)
    {
        var touches = Input.touchCount;

        if (touches != 1)
        {
            isTap = false;
        }
        else
        {
            isTap = true;
            touchedOnGestureStart = playerBuildShip.GetBuildRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));
        }
    }
        
    public void OnPointerUp(PointerEventData eventData)
    {
        if (!isTap)
            return;

        // Collects every UI element under the tap so buttons and floaters can take it before room
        // selection does.
        var hits = new List<RaycastResult>();
	    EventSystem.current.RaycastAll(eventData, hits);
        CommonUi.Instance.CloseAllOverlays();

	    // In build mode only the confirm and cancel buttons, matched by object name, react; the
	    // tap never changes the selection here.
	    if (BuildRoomMode)
	    {
            foreach (var hit in hits) {
                if(hit.gameObject.name == "BuildRoomConfirm")
			    {
				    confirmReceiver.BuildConfirmed();
			    }
			    else if(hit.gameObject.name == "BuildRoomCancel")
			    {
                    CommonUi.Instance.PlayButtonSound();
				    confirmReceiver.BuildCanceled();
			    }
            }
		    
		    return;
	    }

        // The first floater hit handles the tap; a ResourceFloater ends it only when Clicked
        // returns true, otherwise the loop and then room selection continue.
        foreach (var r in hits)
        {
            var tf = r.gameObject.GetComponent<TextFloater>();
            if (tf != null)
            {
                tf.Clicked();
	            return;
	        }
            
            var rf = r.gameObject.GetComponent<ResourceFloater>();
            if (rf != null) 
            {
                if (rf.Clicked())
                    return;
            }
            
            var cf = r.gameObject.GetComponent<CargoFloater>();
            if (cf != null) 
            {
                cf.Clicked();
                return;
            }
        }

        if (Selected != null)
            Deselect();

        // Deselect above cleared Selected, so a tap on a room picks it again through TapRoom and a
        // tap on empty space leaves nothing selected.
        var touchedBuildRoom = playerBuildShip.GetBuildRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position));
        if (Selected == null)
        {
            if (touchedBuildRoom != null)
                TapRoom(touchedBuildRoom);
	        
        }
        else if (touchedBuildRoom != Selected)
        {
            Selected = null;
        }
	    
        // Select is skipped when the room is already in its selected state.
        if (Selected != null && !Selected.Selected)
            Selected.Select();
	    
        UpdateRoomInfoText();
	    
        if (Selected != null) //activate or deactivate the modul range ellipse
        {
            EditRoomPanel.Instance.UpdateButtons();
            PlaceArrows(); //to rotate arrows-indicator along with room model

            if (Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform); //want to rotate ellipse along with led light (module)
                moduleRangeInstance.transform.localPosition = Vector3.zero;
            }

            moduleRangeInstance.gameObject.SetActive(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE);
        }

        EditRoomPanel.Instance.gameObject.SetActive(Selected != null);
    }
	
    public void Init()
    {
		// The edit panel is created hidden under BuildUi; roomInfoText is found on its child named
		// "Text".
		var editroomInstance = Instantiate(editRoomPanelPrefab);
		editroomInstance.gameObject.SetActive(false);
        editroomInstance.transform.SetParent(BuildUi.Instance.transform, false);
        editroomInstance.Init();

        cameraControl = CameraControl.Instance;
        playerBuildShip = SceneController.Instance.PlayerShip.BuildShip;
        roomInfoText = editroomInstance.transform.Find("Text").GetComponent<TextMeshProUGUI>();

        arrow2X2 = Instantiate(arrow2X2Prefab);
        for (int i = 0; i < arrow2X2.childCount; i++)
        {
            // One arrow is placed on each child of the group prefab, at the child's local origin
            // and rotation.
            var arrow = Instantiate(arrowPrefab);
            // Raising the render queue draws the arrow after objects still in its former queue.
            arrow.GetComponent<Renderer>().material.renderQueue++;
            arrow.SetParent(arrow2X2.GetChild(i));
            arrow.localPosition = Vector3.zero;
            arrow.localRotation = Quaternion.identity;
        }
        arrow2X2.gameObject.SetActive(false);

        arrow3X3 = Instantiate(arrow3X3Prefab);
        for (int i = 0; i < arrow3X3.childCount; i++)
        {
            var arrow = Instantiate(arrowPrefab);
            arrow.GetComponent<Renderer>().material.renderQueue++;
            arrow.SetParent(arrow3X3.GetChild(i));
            arrow.localPosition = Vector3.zero;
            arrow.localRotation = Quaternion.identity;
        }
        arrow3X3.gameObject.SetActive(false);
		
		moduleRangeInstance = Instantiate(moduleRangePrefab);
        // The ellipse diameter follows the configured module radius scaled by a fixed factor.
        moduleRangeInstance.startSize = GameSettingsManager.Instance.GameSettings.moduleSettings.moduleRadius * 2.95f;
		moduleRangeInstance.gameObject.SetActive(false);
    }

    void TapRoom(BuildRoom tapped)
    {
        // Tapping a producing room whose floater is showing collects from it; the room is selected
        // only when nothing was collected.
        if (tapped.Room != null && tapped.Room.data.roomType.IsResourceProduction() && tapped.IsResourceFloaterActive())
        {
            var collectible = playerBuildShip.CollectFrom(tapped.Room);
            
            if (!collectible)
            {
                Selected = tapped;
            }
        }
        else
        {
            Selected = tapped;
        }
    }

    public void UpdateRoomInfoText()
    {
        if (Selected != null)
        {
            string typeName = Selected.Room.data.roomType.GetLocalizedName();

            // Rooms at upgrade level 0, and modules not yet finished, show the construction label;
            // others show the level through the localized format string.
            if (Selected.Room.data.upgradeLevel == 0 || 
                (Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE && !Selected.Room.data.buildFinished))
            {
                roomInfoText.text = typeName + " - " + LocalizationController.instance.Localize("RoomInfo_InConstruction");
            }
            else
            {
                roomInfoText.text = typeName + " - " + string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), Selected.Room.data.upgradeLevel);
            }
        }
        else
        {
            roomInfoText.text = string.Empty;
        }
    }
    /// <summary>
    /// Builds a grid of open cells from the ship's tiles, then closes the cells of every room
    /// except the selected one, so the dragged room's own cells stay open.
    /// </summary>
    void InitOpenSpaceGrid()
    {
        openspaceGrid = new bool[playerBuildShip.Ship.GridWidth, playerBuildShip.Ship.GridHeight];
        var shipTiles = playerBuildShip.Ship.Tiles;
        for (int i = 0; i < playerBuildShip.Ship.GridWidth; i++)
        {
            for (int j = 0; j < playerBuildShip.Ship.GridHeight; j++)
            {
                openspaceGrid[i, j] = shipTiles[i, j];
            }
        }

        var rs = playerBuildShip.Ship.Rooms;
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == Selected.Room) continue;
            var gridPositions = rs[i].data.GetGridPositions();
            for (int j = 0; j < gridPositions.Length; j++)
            {
                openspaceGrid[gridPositions[j].x, gridPositions[j].y] = false;
            }
        }
    }

    public void Deselect()
    {
        if(Selected != null)
        {
            Selected.Deselect();
            Selected = null;
            EditRoomPanel.Instance.gameObject.SetActive(false);
        }

		// The shared indicators are detached and hidden, not destroyed, so they do not stay under
		// the old room's model.
		if (arrow2X2 != null)
		{
			arrow2X2.SetParent(null, false);
			arrow2X2.gameObject.SetActive(false);
			arrow2X2.SetStaticRecursive(false);
		}
		if (arrow3X3 != null)
		{
			arrow3X3.SetParent(null, false);
			arrow3X3.gameObject.SetActive(false);
			arrow3X3.SetStaticRecursive(false);
		}
		if (moduleRangeInstance != null)
		{
			moduleRangeInstance.transform.SetParent(null);
			moduleRangeInstance.gameObject.SetActive(false);
		}
	}

    public void SetSelected(BuildRoom br, bool showEditRoomPanel)
    {
        if(Selected != null)
        {
            Selected.Deselect();
        }

        Selected = br;
        Selected.Select();
		EditRoomPanel.Instance.UpdateButtons();
		UpdateRoomInfoText();

		EditRoomPanel.Instance.gameObject.SetActive(showEditRoomPanel);
		PlaceArrows();

        // The ellipse follows the room model for every room type but is shown only for modules.
        moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform);
        moduleRangeInstance.transform.localPosition = Vector3.zero;
		
		if (Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
            moduleRangeInstance.transform.SetParent(Selected.Room.RoomModel.transform); //want to rotate ellipse along with led light (module)
			moduleRangeInstance.transform.localPosition = Vector3.zero;
		}

		moduleRangeInstance.gameObject.SetActive(Selected.Room.data.roomType.GetCategory() == RoomCategory.MODULE);
    }

	void PlaceArrows()
	{
		if (Selected != null)
		{
			var doors = Selected.Room.data.roomType.GetDoors();
			// The door count chooses the arrow group: 2 or 3 shows the matching one, any other
			// count shows none.
			arrow2X2.gameObject.SetActive(doors == 2);
			arrow3X3.gameObject.SetActive(doors == 3);

			// worldPositionStays false makes the arrows take the container's local frame, so they
			// turn with the room model.
			arrow2X2.SetParent(Selected.Room.ModelContainer.transform, false);
			arrow3X3.SetParent(Selected.Room.ModelContainer.transform, false);
		}
		else
		{
			arrow2X2.gameObject.SetActive(false);
			arrow3X3.gameObject.SetActive(false);
		}
	}
    void OnDisable()
    {
        // Hides the selection and its indicators when the component is disabled.
        Deselect();
    }

    void LateUpdate()
    {
        if(mustValidateDraggedRoom)
        {
            ValidateDraggedRoomPos(true);
        }
    }

    private bool ResetDoorsAndValidatePosition(bool saveRotationsOnServer)
    {
        Selected.Room.ParentShip.CorridorPathfinder.MustUpdate();
        Selected.Room.UpdateFloaterPosition(true, true);

        // Restores each room's door placement to the drag-start snapshot so that door changes from
        // earlier checks in this drag do not pile up; only rooms that differ refit their model.
        foreach (var room in SceneController.Instance.PlayerShip.Rooms)
        {
            if(room.data.doorPlacement == initialRoomRotations[room])
            {
                continue;
            }

            room.data.doorPlacement = initialRoomRotations[room];
            room.FitModelToDoorLocation();
        }

        SceneController.Instance.PlayerShip.Bridge.ToggleDoorIfNecessary(saveRotationsOnServer);
        Selected.Room.ToggleDoorIfNecessary(saveRotationsOnServer);
        // Saving door rotations happens only when saveRotationsOnServer is true, which
        // ValidateDraggedRoomPos passes on release and not while dragging.
        return playerBuildShip.Ship.ValidateAllRooms(true,true,saveRotationsOnServer);
    }

    private void ValidateDraggedRoomPos(bool stillDragging)
    {
        mustValidateDraggedRoom = false;

        // Grid coordinates are refreshed from the dragged transform before snapping the room
        // inside the ship and validating.
        Selected.Room.UpdateGridPosition();

        SceneController.Instance.PlayerShip.SnapRoomInsideShip(Selected.Room);
        var valid = ResetDoorsAndValidatePosition(!stillDragging);

        if (stillDragging)
        {
            if (valid)
                lastValidPos = Selected.transform.position;

            playerBuildShip.ColorBuildGrid(Selected.Room, valid);
        }
        else
        {
            if (!valid)
            {
                // The room returns to its last valid spot and is checked again with saving so
                // doors and stored rotations match that spot.
                Selected.transform.position = lastValidPos;
                Selected.Room.UpdateGridPosition();
                ResetDoorsAndValidatePosition(true);
            }
        }

        // Corridors are rebuilt after every check, told whether the room is still being dragged.
        playerBuildShip.Ship.UpdateCorridors(stillDragging);
    }

}
