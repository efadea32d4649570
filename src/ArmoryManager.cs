/*
 * Loads research upgrade tables from the server and exposes them through a singleton. Awake
 * publishes the instance and clears IsReady. Load reports a failed request with a localized
 * message and a TitanException, and otherwise deserializes the response into ArmoryData before
 * setting IsReady. GetResearchArmoryData gives static access to the table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class ArmoryManager : MonoBehaviour
{
    public static ArmoryManager Instance { get; private set; }

    public bool IsReady { get; private set; }

    public ArmoryData ArmoryData { get; private set; }

    private void Awake()
    {
        Instance = this;
        IsReady = false;
    }

    public IEnumerator Load()
    {
        string url = Properties.instance.urls.client.data.getResearchData;

        var titanWww = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));
        if (!titanWww.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Armory"));
            throw new TitanException("Failed to load armory data from server.", titanWww.answer.statusCode);
        }

        var answerText = titanWww.answer.text;
        ArmoryData = JsonConvert.DeserializeObject<ArmoryData>(answerText);
        IsReady = true;
    }

    /// <summary>
    /// Only the missing instance is checked; ArmoryData is null until Load has finished, so call
    /// this only once IsReady is true.
    /// </summary>
    public static Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> GetResearchArmoryData()
    {
        if (Instance == null)
        {
            throw new TitanException("Accessing ArmoryManager instance before initialization!", -1);
        }
        return Instance.ArmoryData.researchArmoryData;
    }
}

[Serializable]
public class ArmoryData
{
    /// <summary>
    /// Json.NET reads these dictionary keys as ArmoryResearchType values, each mapping to an array
    /// of upgrades.
    /// </summary>
    public Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> researchArmoryData;
}
[Serializable]
public class ArmoryResearchUpgrade
{
    public int requiredArmoryLevel;
    public int coinCost;
    public int buildTime;
    public Dictionary<string, float> values;
}
