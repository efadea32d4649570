/*
 * A timed area effect that stays on a ship, optionally damaging rooms on a fixed interval, then
 * returns to the object pool. Init places and parents it, scales its children to the EMP or rocket
 * room's upgraded radius, and sets the interval. DoDamageOverTime supplies the rooms and damage
 * per tick. TriggerAtInterval applies the damage and adds up elapsed time until the lifetime runs
 * out. Pooled instances are reused, so Init resets the state of each use.
 */
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

public class StayEffect : TimedScript
{
    private Ship ship;
    private float passedEffectTime;
    private float effectLifeTimeInSeconds;
    private Vector3 position;
    private Room room;
    private Vector3 originalScale;
    private float overChargeFactor;
    private Dictionary<ParticleSystem, float> originalParticleStartSizes;

    private List<Room> roomsTouchedByAoe;
    private float damagePerTick;
    public bool startInitialised = false;

    public void Init(float timeForEffectIn, int intervalInSeconds, Vector3 destination, Ship parentShip, Room roomIn)
    {
        effectLifeTimeInSeconds = timeForEffectIn;
        passedEffectTime = 0;
        position = destination;
        ship = parentShip;
        transform.position = position;
        // Keeps the world position while parenting, so the effect moves with the ship.
        transform.SetParent(ship.transform, true);
        room = roomIn;
        // Cleared so a reused instance does no damage until DoDamageOverTime supplies new rooms.
        roomsTouchedByAoe = null;
        scaleToUpgradedSize();
        interval = intervalInSeconds;
        // Restarts the interval timer from now.
        lastTriggered = Time.time;
        enabled = true;
    }

    private void scaleToUpgradedSize()
    {
        // Original particle sizes are recorded only on first use, because later Inits rescale the
        // same pooled particles and would otherwise compound the scale.
        if (!startInitialised && originalParticleStartSizes == null)
        {
            originalScale = new Vector3(1f, 1f, 1f);

            originalParticleStartSizes = new Dictionary<ParticleSystem, float>();
            // Passing true includes inactive children, so every particle system has an entry
            // before any scaling.
            foreach (var psTransform in GetComponentsInChildren<ParticleSystem>(true))
            {
                originalParticleStartSizes.Add(psTransform, psTransform.startSize);
            }

            startInitialised = true;
        }

        // Room types other than EMP and ROCKET keep scale 1.
        float scale = 1f;
        if (this.room.data.roomType == RoomType.EMP)
        {
            scale = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
        }
        else if (this.room.data.roomType == RoomType.ROCKET)
        {
            scale = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
        }

        // Only direct children are rescaled, not deeper descendants.
        foreach (Transform childTransform in transform)
        {
            var ps = childTransform.gameObject.GetComponent<ParticleSystem>();

            if (ps != null)
            {
                // The start size is half the radius times the recorded size, e.g. size 2 with
                // radius 3 gives 3.
                ps.startSize = originalParticleStartSizes[ps] * scale / 2;
            }
            else
            {
                // Children without a particle system are scaled to the radius on every axis.
                childTransform.localScale = originalScale * scale;
            }
        }
    }

    public void DoDamageOverTime(List<Room> touched, float inDamagePerTick, float overChargeFactor)
    {
        this.overChargeFactor = overChargeFactor;
        roomsTouchedByAoe = touched;
        damagePerTick = inDamagePerTick;
        // Restarts the timer so the first damage tick comes a full interval after this call.
        lastTriggered = Time.time;
        enabled = true;
    }

    public override void TriggerAtInterval()
    {
        // Leaving the fight scene ends the effect and returns it to the pool at once.
        if (SceneController.Instance.CurrentScene != Scene.FIGHT)
        {
            enabled = false;
            ObjectPoolManager.Instance.Reset(gameObject);
            return;
        }
        if (gameObject.activeSelf && roomsTouchedByAoe != null)
        {
            for (var i = 0; i < roomsTouchedByAoe.Count; i++)
            {
                // Every touched room takes the same damage per tick, passing the stored overcharge
                // factor.
                roomsTouchedByAoe[i].FightRoom.Damage(damagePerTick, true, false, true, overChargeFactor);
            }
        }
        // Counts time in whole intervals, e.g. lifetime 5 with interval 1 ends on the fifth tick.
        passedEffectTime += interval;
        if (passedEffectTime >= effectLifeTimeInSeconds)
        {
            enabled = false;
            ObjectPoolManager.Instance.Reset(gameObject);
        }
    }
}
