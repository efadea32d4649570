/*
 * Plays a room's construction animation in step with the room's real upgrade time, then shows the
 * finished room model. Init mirrors the object for even door placements and marks it ready; Update
 * starts AnimationRoutine once the object is active. The routine pauses the clip partway, waits
 * out the rest of the upgrade, resumes the clip and calls AddConstruction, which loads per-door
 * model prefabs, picks the one matching the door position and takes it from the object pool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ExtensionMethods;

public class Construction : MonoBehaviour {

	private Room constructedRoom;

	public float pausePercentage = 0.25f;

	public Transform newRoomParent;

	public AnimationClip animClip;

	public Animation anim;

	private float animationLength;

	public GameObject RoomModel{ get; private set; }

	/// <summary>
	/// Set by Init and cleared by Update, so the routine starts once per Init, and only while the
	/// object is active.
	/// </summary>
	public bool initiated;

	private List<GameObject> roomModels;

	public void Init(Room newRoom)
	{
		if(newRoom.data.doorPlacement % 2 == 0) {
			// Inverse the scale to make it a mirror image.
			this.transform.localScale = new Vector3(-1, 1, 1);
		}

		constructedRoom = newRoom;
		animationLength = anim[animClip.name].length;
		initiated = true;
	}

	private void Update()
	{
		if(initiated && gameObject.activeSelf)
		{
			StartCoroutine(AnimationRoutine());
			initiated = false;
		}
	}

	IEnumerator AnimationRoutine()
	{
		anim.Play(animClip.name);

		animationLength = anim[animClip.name].length;

		// Pauses the clip at pausePercentage of its length; with a 4 second clip and 0.25 it
		// freezes at 1 second.
		yield return new WaitForSeconds(animationLength * pausePercentage);
		anim[animClip.name].speed = 0;

		float totalTime = 0.0000001f;
		float elapsedTime = 0;

		RoomPropertiesManager propertiesManager = RoomPropertiesManager.Instance;
		UpgradeValue.RoomProperties roomProperties = propertiesManager.GetRoomProperties(constructedRoom.data.roomType);

		// Time comes from the next upgrade level's entry; without one, totalTime stays near zero
		// and the wait below comes out negative.
		if(roomProperties.upgradeValues.Length > constructedRoom.data.upgradeLevel + 1) {
			totalTime = roomProperties.upgradeValues[constructedRoom.data.upgradeLevel + 1].upgradeTime;
		}
		
		// Seconds since upgradeDate plus any speed-up already granted.
		elapsedTime = (float)TitanTime.TitanUtcNow().Subtract(constructedRoom.data.upgradeDate).TotalMilliseconds / 1000 + constructedRoom.data.speedupInSeconds;

		float waitTime = (totalTime - elapsedTime);
		// Removes the unplayed part of the clip so it ends with the upgrade: upgrade 60 s, elapsed
		// 20 s, clip 4 s gives 40 - 3 = 37 s.
		waitTime -= (animationLength * (1 - pausePercentage));

		yield return new WaitForSeconds(waitTime);

		anim[animClip.name].speed = 1;
		anim[animClip.name].wrapMode = WrapMode.ClampForever;
		Debug.LogWarning("CONSTRUCTION!!! " + waitTime);
		AddConstruction();
	} 

	void AddConstruction()
	{
		RoomData constructedRoomData = constructedRoom.data;
		roomModels = new List<GameObject>();
		string camelCaseName = constructedRoomData.roomType.ToString().EnumNameToCamelCase();

		string levelString = constructedRoomData.upgradeLevel.ToString("00");

		// Nr of doors in the room.
		int numDoors = constructedRoomData.roomType.GetDoors();

		// Model name: room name _ unit size, e.g. 'bunkbedRoom_4x4'.
		string resourceURL = string.Format("{0}_{1}x{1}", camelCaseName, numDoors);

		for(int i = 1; i <= numDoors; i++) {
			string modelKey;
			// Search starts at the room's upgrade level, with level 0 treated as 1.
			int level = int.Parse(levelString);
			if(level == 0) { level = 1; }
		
			// Tries lower levels in turn until a prefab exists; the check runs after the key is
			// built, so it throws only once level 0 has also failed.
			do {
				string doors =  constructedRoomData.roomType.GetCategory() == RoomCategory.MODULE ? "01" :
								//Workaround for 3-door small modules which have 4 doors.
				constructedRoomData.roomType.Size().x == 3 ? "02" :
				i.ToString("00");

				modelKey = string.Format("{0}{1}/{1}_lvl{2}_d{3}_A", "Rooms/Prefabs/", resourceURL, level.ToString("00"), doors);
				if(level < 0) { throw new TitanException(level + " No model found for " + camelCaseName + " at level " + levelString + ", key : " + modelKey, -1); }
				level--;
			}while(!ResourceLoader.Instance.Exists<GameObject>(modelKey));

			roomModels.Add(ResourceLoader.Instance.Load<GameObject>(modelKey));
		}

		// The door's offset from the room origin along its wall picks the model; E and S count
		// from the far end, so a south door at dx 1 in a width-4 room gives index 4 - 1 - 1 = 2.
		Direction wall = constructedRoomData.GetDoorWall();
		IntVector2 doorPos = constructedRoomData.GetDoorPositionInGrid();

		int roomIndex = 0;
		int dx = doorPos.x - constructedRoomData.gridX;
		int dy = doorPos.y - constructedRoomData.gridY;

		switch(wall) {

			case Direction.N:
				roomIndex = dx;
				break;

			case Direction.E:
				roomIndex = constructedRoomData.roomType.Size().y - dy - 1;
				break;
			
			case Direction.S: 

				roomIndex = constructedRoomData.roomType.Size().x - dx - 1;
				break;

			case Direction.W: 

				roomIndex = dy;
				break;
		}

		// Returns the previous model to the pool before taking a new one.
		if(RoomModel != null) {
			ObjectPoolManager.Instance.Reset(RoomModel);
		}
		RoomModel = ObjectPoolManager.Instance.Get(roomModels[roomIndex]);
		RoomModel.transform.parent = newRoomParent;
		RoomModel.transform.localPosition = Vector3.zero;
		RoomModel.transform.localRotation = Quaternion.identity;

		if(constructedRoomData.doorPlacement % 2 == 0) {
			// Inverse the scale to make it a mirror image.
			RoomModel.transform.localScale = new Vector3(-1, 1, 1);
		}
	}
}
