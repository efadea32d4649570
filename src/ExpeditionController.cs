/*
 * Builds the expedition map each time the object is enabled. Location children are sorted by id
 * and placed at positions cached in PlayerPrefs for each expedition and tier. Treasures are then
 * placed between those locations, so locations must be set up first. The background prefab loads
 * in a coroutine once the scene container exists, and its tier variant is picked from the saved
 * state. Init then refreshes ExpeditionUi and may queue dialogues. Missing expedition data, or no
 * matching background, raises a TitanException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

using TMPro;

using Newtonsoft.Json;

public class ExpeditionController : MonoBehaviour
{
    public List<ExpeditionLocation> stageLocations;
    public List<ExpeditionTreasure> stageTreasures;
    GameObject currentBackground;


    public static ExpeditionController Instance { get; private set; }

    /// <summary>
    /// Throws before setting Instance when there is no expedition state, so Instance stays unset in
    /// that case.
    /// </summary>
    private void Init()
    {
        SceneController.Instance.CurrentLocation = null;
        Dictionary<string, ExpeditionState> states = PlayerDataManager.Instance.ExpeditionState;

        if (states == null)
        {
            throw new TitanException("Accessing Expedition scene without expedition data!");
        }

        Instance = this;
        SetupLocations();
        SetupTreasures();

        // Runs as a coroutine because the background waits for the scene container; the UI update
        // below does not wait for it.
        StartCoroutine(SetupBackground());

        ExpeditionUi.Instance.UpdateUI();
        ExpeditionUi.Instance.PlayEntryDialogueIfNecessary();

        var expeditionState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];

        // Shows a reminder when the encounter is over 30% stronger than the ship; with ship power
        // 1000, an encounter of 1301 triggers it and 1300 does not.
        if (expeditionState.encounter != null &&
            expeditionState.encounter.power > SceneController.Instance.PlayerShip.GetPower() * 1.3f)
        {
            ExpeditionUi.Instance.PlayResetReminderDialogue();
        }
    }

    /// <summary>
    /// Sorts locations by id string, so "L10" comes before "L2". Locations are placed at random
    /// points saved under a key for each expedition and tier, so the layout stays the same between
    /// visits. It is regenerated only when the saved count differs from the number of locations.
    /// </summary>
    void SetupLocations()
    {
        Dictionary<string, ExpeditionLocation> tmpStageLocations = new Dictionary<string, ExpeditionLocation>();

        foreach (ExpeditionLocation expLocation in GetComponentsInChildren<ExpeditionLocation>())
        {
            // Compares the exact runtime type, so only plain ExpeditionTreasure objects are
            // excluded here; they are placed by SetupTreasures.
            if (expLocation.GetType() == typeof(ExpeditionTreasure)) {

                continue;
            }

            // Dictionary.Add throws if two locations share a locationId.
            tmpStageLocations.Add(expLocation.locationId, expLocation);
        }

        List<string> keyList = new List<string>(tmpStageLocations.Keys);
        keyList.Sort();

        stageLocations = new List<ExpeditionLocation>();

        ExpeditionState state = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];


        string posKey = string.Format("EXPEDITIONPOSITIONS_{0}_{1}", SceneController.Instance.CurrentExpeditionId, state.tier);

        var serializedString = PlayerPrefs.GetString(posKey, "[]");

        List<Vector3> cachedPositions = JsonConvert.DeserializeObject<List<Vector3>>(serializedString);


        // An empty or outdated cache is rebuilt. x is random between −40 and 6, the first z is 0,
        // and each later z is 23 to 40 below the previous one, for example 0, −30, −55.
        if (cachedPositions.Count != keyList.Count)
        {
            cachedPositions.Clear();

            for (int i = 0; i < keyList.Count; ++i)
            {
                Vector3 position = new Vector3();
                position.x = UnityEngine.Random.Range(-40f, 6f);
                position.y = 0;

                if (i == 0)
                {
                    position.z = 0;
                }
                else
                {
                    position.z = cachedPositions[cachedPositions.Count - 1].z - UnityEngine.Random.Range(23f, 40f);
                }

                cachedPositions.Add(position);
            }
        }

        // Written back every time, even when unchanged.
        PlayerPrefs.SetString(posKey, JsonConvert.SerializeObject(cachedPositions));
        PlayerPrefs.Save();

        int locationCount = 0;

        foreach (var element in keyList)
        {
            ExpeditionLocation expeditionLoc = tmpStageLocations[element];
            expeditionLoc.Init();
            stageLocations.Add(expeditionLoc);

            expeditionLoc.transform.localPosition = cachedPositions[locationCount];

            locationCount++;
        }
    }

    /// <summary>
    /// Treasures, sorted by id, sit at the midpoint between location i and location i + 1. Any
    /// treasure past the last pair goes 20 units further in −z than the last location. This relies
    /// on SetupLocations having filled stageLocations first.
    /// </summary>
    void SetupTreasures()
    {
        Dictionary<string, ExpeditionTreasure> tmpStageTreasures = new Dictionary<string, ExpeditionTreasure>();

        foreach (ExpeditionTreasure expLocation in GetComponentsInChildren<ExpeditionTreasure>())
        {
            tmpStageTreasures.Add(expLocation.treasureId, expLocation);
        }

        List<string> keyList = new List<string>(tmpStageTreasures.Keys);
        keyList.Sort();

        stageTreasures = new List<ExpeditionTreasure>();

        int count = 0;
        foreach (var element in keyList)
        {
            ExpeditionTreasure expeditionLoc = tmpStageTreasures[element];
            expeditionLoc.Init();
            stageTreasures.Add(expeditionLoc);

            if (count < stageLocations.Count - 1)
            {
                expeditionLoc.transform.localPosition =
                    (stageLocations[count].transform.localPosition + stageLocations[count + 1].transform.localPosition) / 2;
            }
            else
            {
                expeditionLoc.transform.localPosition =
                    stageLocations[stageLocations.Count - 1].transform.localPosition + new Vector3(0, 0, -20f);
            }

            count++;
        }
    }

    /// <summary>
    /// Any earlier background is destroyed before a new one is created, so re-enabling never leaves
    /// two.
    /// </summary>
    IEnumerator SetupBackground()
    {
        if (currentBackground != null)
        {
            Destroy(currentBackground);
        }

        // wait until the current scene has finished loading
        while(SceneController.Instance.SceneContainer == null)
        {
            yield return new WaitForSeconds(.1f);
        }

        var expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];

        currentBackground = Instantiate(
                ResourceLoader.Instance.Load<GameObject>("Expeditions/Backgrounds/" + expSettings.background));

        // Passing false keeps the prefab's local layout under the locator instead of its world
        // position.
        currentBackground.transform.SetParent(SceneController.Instance.SceneContainer.transform.Find("BackgroundLocator"),
            false);

        var tier = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId].tier;
        foreach (Transform child in currentBackground.transform)
        {
            child.gameObject.SetActive(false);
        }

        // Searches T<tier> and then lower tiers until one exists. With tier 3 and no T3, T2 is
        // shown; tier 1 checks only T1, so T0 is checked only when the tier starts at 0.
        Transform selectedChild;
        do
        {
            selectedChild = currentBackground.transform.Find("T" + tier);
            tier--;
        }
        while (selectedChild == null && tier > 0);

        if (selectedChild == null)
        {
            throw new TitanException("No expedition background found for " + SceneController.Instance.CurrentExpeditionId);
        }

        selectedChild.gameObject.SetActive(true);
    }

    void OnEnable()
    {
        Init();
    }
}
