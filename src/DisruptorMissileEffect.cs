/*
 * Shows a timed EMP hit on a room. Init sets the _EmpFlash shader float on the room model's first
 * renderer and attaches a pooled spark effect sized to the room. Update undoes both once the time
 * is up and removes this component.
 */
using UnityEngine;

public class DisruptorMissileEffect : MonoBehaviour
{
    private FightRoom room;

    private GameObject effectInstance;

    private float timeForEffect;
    public void Init(float timeForEffectIn)
    {
        room = base.GetComponent<FightRoom>();
        // A property block changes this renderer's value without editing the shared material.
        MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
        Renderer component = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
        component.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat("_EmpFlash", 1f);
        component.SetPropertyBlock(materialPropertyBlock);
        // The door value picks the prefab, so a value of 2 gives "Sparks_2x2".
        string path = string.Format("{0}x{0}", room.Room.data.roomType.GetDoors());
        GameObject original = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/RocketDisruptorTorpedo/Sparks_" + path);
        effectInstance = ObjectPoolManager.Instance.Get(original);
        effectInstance.transform.parent = room.Room.RoomModel.transform;
        effectInstance.transform.localPosition = Vector3.zero;
        // Stores an absolute expiry time that Update compares with Time.time.
        timeForEffect = Time.time + timeForEffectIn;
    }

    internal void Update()
    {
        if (timeForEffect <= Time.time)
        {
            // Destroy takes effect after the frame, so the reset below still runs.
            Destroy(this);
            MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
            Renderer component = room.Room.RoomModel.GetComponentsInChildren<Renderer>(true)[0];
            component.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat("_EmpFlash", 0f);
            component.SetPropertyBlock(materialPropertyBlock);
            ObjectPoolManager.Instance.Reset(effectInstance);
        }
    }
}
