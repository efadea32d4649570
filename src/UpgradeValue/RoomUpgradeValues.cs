/*
 * Defines the per-level room statistics read from the room properties JSON. AllRoomProperties maps
 * each room type name to a RoomProperties, whose upgradeValues array holds one RoomUpgradeValue
 * per level. The base class carries the fields shared by all rooms plus a loose roomSpecificValues
 * dictionary. Each subclass adds the fields one room type needs. RoomPropertiesManager.Load swaps
 * each base entry for the instance that GetSpecificRoomUpgradeValue returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace UpgradeValue
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global")]
    [Serializable]
    public class RoomUpgradeValue
    {
        public CurrencyBag cost;
        public int capacity;
        public int requirement;
        public int maxHp;
        public float speed;
        public int upgradeTime;
        public int xpReward;
        /// <summary>
        /// After Load, whole numbers in this map are int rather than Int64, and bridge object
        /// entries are Dictionary&lt;string,int&gt;. Object entries of other room types are
        /// dropped.
        /// </summary>
        public Dictionary<string, object> roomSpecificValues;
        public float power; // multiplier for producers and storages
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global")]
    public class VaultRoomUpgradeValue : RoomUpgradeValue
    {
    }

    public class TechLabRoomUpgradeValue : RoomUpgradeValue
    {
        public int module1maxHp;
        public int module2maxHp;
        public int module3maxHp;
    }

    public class ShieldRoomUpgradeValue : RoomUpgradeValue
    {
        public int charge;
        public double commander_charge_factor;
    }

    public class LaserRoomUpgradeValue : RoomUpgradeValue
    {
        public int damage;
        public double commander_damage_factor;
    }

    public class RocketRoomUpgradeValue : RoomUpgradeValue
    {
        public int damage;
        public double radius;
        public double commander_damage_factor;
    }

    public class EmpRoomUpgradeValue : RoomUpgradeValue
    {
        public double damage;
        public double duration;
        public double radius;
        public double commander_damage_factor;
    }

    public class PlasmaRoomUpgradeValue : RoomUpgradeValue
    {
        public int damage;
        public int numberOfShots;
        public double radius;
        public double commander_damage_factor;
    }

    public class TurretRoomUpgradeValue : RoomUpgradeValue
    {
        public int damage;
    }

    public class RepairRoomUpgradeValue : RoomUpgradeValue
    {
        public double repairAmount;
        public double repairDuration;
        public double commander_damage_factor;
    }

    public class ArmoryRoomUpgradeValue : RoomUpgradeValue
    {
    }

    public class AllianceCenterRoomUpgradeValue : RoomUpgradeValue
    {
        public int donationAmountCoins;
        public int donationAmountGems;
        public int donationAmountPurchase;
        public string donationTitanId;
    }

    public class RadarRoomUpgradeValue : RoomUpgradeValue
    {
        public int explorationCost;
    }

    public class ModuleRoomUpgradeValue : RoomUpgradeValue
    {
        // Range [0;1]
        public double minEffectRange;
        public double maxEffectRange;
    }

    public class BridgeUpgradeValue : RoomUpgradeValue
    {
        /// <summary>
        /// Holds an int for each RoomType name.
        /// </summary>
        public Dictionary<string, int> availableRooms;

        public int GetAvailableRoom(RoomType type)
        {
            var roomString = type.ToString();
            // A room type missing from the map yields 0 rather than throwing, so a bridge level
            // that lists only two types returns 0 for every other type.
            return availableRooms.ContainsKey(roomString) ? availableRooms[roomString] : 0;
        }
    }

    public class TradeCenterRoomUpgradeValue : RoomUpgradeValue
    {
        
    }

    public class TitaniumFoundryRoomUpgradeValue : RoomUpgradeValue
    {
    }

    public class UraniumReactorRoomUpgradeValue : RoomUpgradeValue
    {
    }

    public class UraniumStorageRoomUpgradeValue : RoomUpgradeValue
    {
    }

    public class TitaniumStorageRoomUpgradeValue : RoomUpgradeValue
    {
    }

    [Serializable]
    public class RoomProperties
    {
        public IntVector2 roomSize;
        /// <summary>
        /// Indexed by upgrade level, as GetRoomUpgradeValues reads it, so a level equal to the
        /// array length is out of range.
        /// </summary>
        public RoomUpgradeValue[] upgradeValues;
    }

    [Serializable]
    public class AllRoomProperties
    {
        /// <summary>
        /// Keys are RoomType.ToString() names. Load iterates the enum, so keys that match no enum
        /// value are never converted.
        /// </summary>
        public Dictionary<string, RoomProperties> properties;
    }
}
