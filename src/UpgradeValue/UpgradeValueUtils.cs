/*
 * Converts a generic RoomUpgradeValue into its room-specific subclass by reflection. The room type
 * name's part before the first underscore, with only its first letter capitalised, must be the
 * start of a class name in the UpgradeValue namespace. A new instance of that class is filled
 * field by field, either from a same-named public field on the source or from its
 * roomSpecificValues dictionary. Class lists, room type lookups and field arrays are cached in
 * static fields on first use without locking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UpgradeValue
{
    public static class UpgradeValueUtils
    {
        /// <summary>
        /// Holds every class in the UpgradeValue namespace of the assembly containing
        /// LaserRoomUpgradeValue. It is null until the first lookup.
        /// </summary>
        private static Type[] upgradeClasses;
        /// <summary>
        /// Maps each room type to its resolved class once a lookup succeeds.
        /// </summary>
        private static Dictionary<RoomType, Type> upgradeValueTypes;
        private static Dictionary<Type,FieldInfo[]> typeFields;

        private static Type GetTypeOfUpgradeValue(RoomType roomType)
        {
            if (upgradeClasses == null)
            {
                // The assembly is scanned only once, and later calls reuse the cached class list.
                Type[] allType = Assembly.GetAssembly(typeof (LaserRoomUpgradeValue)).GetTypes();

                List<Type> valueList = new List<Type>();
                for (int i = 0; i < allType.Length; i++)
                {
                    Type type = allType[i];
                    if (type.Namespace != "UpgradeValue" || !type.IsClass) continue;
                    valueList.Add(type);
                }
                upgradeClasses = valueList.ToArray();
                upgradeValueTypes = new Dictionary<RoomType, Type>();
            }
            if (upgradeValueTypes.ContainsKey(roomType))
            {
                return upgradeValueTypes[roomType];
            }
            // For example, a room type named LASER_BIG becomes Laser, which matches
            // LaserRoomUpgradeValue by ordinal prefix.
            string specificName = roomType.ToString().Split('_')[0];
            specificName = specificName[0] + specificName.Substring(1).ToLower();
            for (int i = 0; i < upgradeClasses.Length; i++)
            {
                // The first prefix match in assembly order wins and is cached for this room type.
                if (!upgradeClasses[i].Name.StartsWith(specificName, StringComparison.Ordinal)) continue;
                upgradeValueTypes.Add(roomType,  upgradeClasses[i]);
                return upgradeClasses[i];
            }
            // A failed lookup caches nothing, so the next call scans again and throws again.
            throw new TitanException("Can't find upgrade value class for specificType : " + roomType);
        }

        private static RoomUpgradeValue GetSpecificRoomUpgradeValue(RoomUpgradeValue baseUpgradeValue, Type specificType)
        {
            Type baseType = baseUpgradeValue.GetType();
            // The specific class needs a public parameterless constructor for
            // Activator.CreateInstance.
            var upgradeValue = Activator.CreateInstance(specificType) as RoomUpgradeValue;

            if (typeFields == null)
            {
                typeFields = new Dictionary<Type, FieldInfo[]>();
            }
            if (!typeFields.ContainsKey(specificType))
            {
                // Each type's public instance fields are read once and reused.
                typeFields.Add(specificType, specificType.GetFields());
            }
            foreach (FieldInfo fieldInfo in typeFields[specificType])
            {
                // A same-named public field on the source object's runtime type takes priority
                // over the dictionary.
                FieldInfo baseField = baseType.GetField(fieldInfo.Name);
                if (baseField != null)
                {
                    fieldInfo.SetValue(upgradeValue, baseField.GetValue(baseUpgradeValue));
                }
                else
                {
                    // A field missing from both places throws instead of being left at its
                    // default.
                    if (baseUpgradeValue.roomSpecificValues == null) throw new TitanException("No room specific values for specificType " + specificType.Name);
                    if(!baseUpgradeValue.roomSpecificValues.ContainsKey(fieldInfo.Name)) throw new TitanException("Can't find " + fieldInfo.Name + " in " + specificType.Name);
                    
                    object value = baseUpgradeValue.roomSpecificValues[fieldInfo.Name];
                    // The value is stored as is, so its runtime type must fit the field or
                    // SetValue throws.
                    fieldInfo.SetValue(upgradeValue, value);
                }
            }
            return upgradeValue;
        }

        public static RoomUpgradeValue GetSpecificRoomUpgradeValue(this RoomUpgradeValue baseUpgradeValue, RoomType roomType)
        {
            // The class is resolved from the room type name, while the generic overload below
            // takes the class directly.
            Type specificType = GetTypeOfUpgradeValue(roomType);
            return GetSpecificRoomUpgradeValue(baseUpgradeValue, specificType);
        }

        public static T GetSpecificRoomUpgradeValue<T>(this RoomUpgradeValue baseUpgradeValue) where T : RoomUpgradeValue
        {
            // Skips the name lookup and uses T as the target class.
            RoomUpgradeValue genericValue = GetSpecificRoomUpgradeValue(baseUpgradeValue, typeof (T));
            return genericValue as T;
        }
    }
}
