/*
 * Shows an EMP hit on a fight room: Init sets the model's "_EmpFlash" shader value to 1 and
 * attaches a pooled spark effect; Update waits until DisabledUntil passes, then undoes both and
 * removes this component. Init must run before the first Update.
 */
using UnityEngine;

public class EmpEffect : MonoBehaviour
{

	private FightRoom room;
	private GameObject effectInstance;
	
	public void Init() {
		room = GetComponent<FightRoom>();
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		Renderer rend = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
		rend.GetPropertyBlock(block);
		block.SetFloat("_EmpFlash", 1f);
		rend.SetPropertyBlock(block);
		// The door count picks the prefab, e.g. 2 gives "Sparks_2x2".
		string doors = string.Format("{0}x{0}", RoomTypeExtensions.GetDoors(room.Room.data.roomType));
		GameObject effect = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/EMP/Sparks_" + doors);
		effectInstance = ObjectPoolManager.Instance.Get(effect);
		effectInstance.transform.parent = room.Room.RoomModel.transform;
		effectInstance.transform.localPosition = Vector3.zero;
	}
	
	void Update() {
		if (room.DisabledUntil > Time.time) {
			return;
		}
		// Destroy takes effect after this frame, so the cleanup below still runs.
		Destroy(this);
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		Renderer rend = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
		rend.GetPropertyBlock(block);
		block.SetFloat("_EmpFlash", 0f);
		rend.SetPropertyBlock(block);
		ObjectPoolManager.Instance.Reset(effectInstance);
	}

}
