/*
 * Downloads the room upgrade tables as JSON and serves them by room type. Awake publishes the
 * instance and clears IsReady. The Load coroutine fetches, deserializes and normalizes the data,
 * and sets IsReady only at its very end. Until Load has deserialized the data, allRooms is null,
 * so callers of the getters should wait for IsReady. A failed request shows a localized message
 * and throws, which leaves IsReady false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Newtonsoft.Json.Linq;

public interface IRoomPropertiesManager
{
    bool IsReady { get; }
    UpgradeValue.RoomProperties GetRoomProperties(RoomType type);
    T GetRoomUpgradeValues<T>(RoomType type, int level) where T : UpgradeValue.RoomUpgradeValue;
}

public class RoomPropertiesManager : MonoBehaviour, IRoomPropertiesManager
{
    public string getRoomPropertiesUrl;
    UpgradeValue.AllRoomProperties allRooms;
    public static RoomPropertiesManager Instance { get; private set; }
    public bool IsReady { get; private set; }

    public UpgradeValue.RoomProperties GetRoomProperties(RoomType type)
    {
        // Keys are the enum names from RoomType.ToString(), so a type that is absent from the
        // downloaded JSON fails here with error code -1 instead of returning null.
        if (!allRooms.properties.ContainsKey(type.ToString()))
        {
            throw new TitanException("No room properties for : " + type, -1);
        }

        return allRooms.properties[type.ToString()];
    }

    public T GetRoomUpgradeValues<T>(RoomType type, int level) where T : UpgradeValue.RoomUpgradeValue
    {
        // The level is used directly as the array index, so it must be below upgradeValues.Length.
        // The as-cast yields null when the stored object is not a T.
        return GetRoomProperties(type).upgradeValues[level] as T;
    }

    internal void Awake()
    {
        Instance = this;
        IsReady = false;
    }

    public IEnumerator Load()
    {
        var url = getRoomPropertiesUrl;
        var www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Properties"));
            throw new TitanException("Failed to load room properties", www.answer.statusCode);
        }

        var xmlString = www.answer.text;

        allRooms = JsonConvert.DeserializeObject<UpgradeValue.AllRoomProperties>(xmlString);

        // The loop runs over the enum rather than the dictionary, so JSON entries whose keys match
        // no RoomType are skipped and stay unconverted.
        foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
        {
            if (!allRooms.properties.ContainsKey(type.ToString()))
            {
                continue;
            }

            var myRoom = allRooms.properties[type.ToString()];
            for (int i = 0; i < myRoom.upgradeValues.Length; i++)
            {
                if (myRoom.upgradeValues[i].roomSpecificValues != null)
                {
                    var newRoomSpecificValues = new Dictionary<string, object>();
                    foreach (var currentKey in myRoom.upgradeValues[i].roomSpecificValues.Keys)
                    {
                        var valueInKey = myRoom.upgradeValues[i].roomSpecificValues[currentKey];
                        // Json.NET boxes whole numbers in an object slot as Int64. They are
                        // narrowed to int here, so 5L becomes 5, and Convert.ToInt32 throws for
                        // values outside the int range.
                        if (valueInKey is Int64)
                        {
                            newRoomSpecificValues[currentKey] = System.Convert.ToInt32((Int64) valueInKey);
                        }
                        else if (valueInKey is JObject)
                        {
                            if (type == RoomType.BRIDGE)
                            {
                                // Bridge objects become name-to-int maps, the shape that
                                // BridgeUpgradeValue.availableRooms holds. For other room types
                                // the key is logged and left out of the new dictionary.
                                var dictionary = JsonConvert.DeserializeObject<Dictionary<string, int>>(valueInKey.ToString());
                                newRoomSpecificValues[currentKey] = dictionary;
                            }
                            else
                            {
                                Debug.LogWarning("NOT CONVERTED " + currentKey + " to " + valueInKey + " (" + valueInKey.GetType()+")");
                            }
                        }
                        else
                        {
                            newRoomSpecificValues[currentKey] = valueInKey;
                        }
                    }

                    myRoom.upgradeValues[i].roomSpecificValues = newRoomSpecificValues;
                }

                // Each level entry is replaced with the object that GetSpecificRoomUpgradeValue
                // returns for this room type, which GetRoomUpgradeValues later casts to T.
                myRoom.upgradeValues[i] = UpgradeValue.UpgradeValueUtils.GetSpecificRoomUpgradeValue(myRoom.upgradeValues[i], type);
            }
        }

        IsReady = true;
    }
}
