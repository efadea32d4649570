/*
 * Calls back on every frame while the FightRoom on this object is destroyed, and keeps firing
 * until something removes or disables it.
 */
using UnityEngine;

public class TutoDestroyedListener : TutoListener
{
    FightRoom room;

    void Start()
    {
        room = GetComponent<FightRoom>();
    }

	void Update () {
        if (room.IsDestroyed)
        {
            callback(this, message);
        }
    }
}
