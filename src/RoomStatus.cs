/*
 * Serializable pair of a room's current and maximum hit points.
 */
using System;

[Serializable]
public class RoomStatus
{
    public float currentHp;
    public float maxHp;

    public RoomStatus(float currentHp, float maxHp)
    {
        this.currentHp = currentHp;
        this.maxHp = maxHp;
    }
}
