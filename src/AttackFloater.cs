/*
 * Shows an attack prompt for one star map location and keeps it pinned to that location on screen.
 * UpdateUI must run first: it stores the location and its world point, fills the texts and
 * rewards, decides whether the replace button shows, and anchors the panel. The fight, scout and
 * replace handlers all read the stored location. Replacing runs a server request, then a map sync,
 * then rebuilds every matching star map location.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The prompt shown beside an enemy location: its name, level, power and reward, with fight, scout
/// and replace buttons. It stays anchored to the location's world position while the camera moves.
/// </summary>
public class AttackFloater : MonoBehaviour
{
    /// <summary>
    /// Awake assigns this, so it points to the most recently awakened floater.
    /// </summary>
    public static AttackFloater Instance { get; private set; }

    /// <summary>
    /// Stays null until UpdateUI runs. SetPosition returns early while it is null, and the click
    /// handlers read it.
    /// </summary>
    private DiscoveredLocationData locationData;
    private Vector3 worldPosition;

    internal void Awake()
    {
        Instance = this;
    }

    public void UpdateUI(DiscoveredLocationData data, Vector3 worldPos)
    {
        locationData = data;
        worldPosition = worldPos;
        EncounterData encounter = data.encounter;
        Transform background = transform.Find("Background");

        background.Find("Name").GetComponent<TextMeshProUGUI>().text = encounter.GetLocalizedName();
        // A level of -1 leaves the level text empty instead of printing "-1".
        background.Find("Level/Text").GetComponent<TextMeshProUGUI>().text = encounter.level == -1 ? string.Empty : encounter.level.ToString();
        background.Find("Power/Text").GetComponent<TextMeshProUGUI>().text = encounter.power.ToString();

        // Encounter loot comes first and the ranking points entry is appended last. With neither
        // present, an empty array goes to the container.
        var rewards = new List<LootDisplay>();
        if (encounter.reward != null)
        {
            rewards.AddRange(encounter.reward.GetDisplays());
        }
        if (encounter.rankingPointsReward > 0)
        {
            rewards.Add(LootDisplay.GetRankingPointsLootDisplay(encounter.rankingPointsReward));
        }
        background.Find("Rewards").GetComponent<LootDisplayContainer>().Set(rewards.ToArray());

        // Only an AI opponent on the starmap that has held its location past the cooldown can be
        // swapped for another.
        background.Find("ReplaceButton").gameObject.SetActive(SceneController.Instance.CurrentScene == Scene.STARMAP && !encounter.isHuman &&
            data.occupiedSince > GameSettingsManager.Instance.GameSettings.replaceOpponentCoolDownTime);
        // Anchoring here places the panel at the new location at once, without waiting for the
        // next camera move.
        SetPosition();
    }

    public void SetPosition()
    {
        if (locationData == null)
        {
            return;
        }
        // The world point becomes viewport coordinates from 0 to 1. Both anchors are set to that
        // point and the offset is zeroed, so the pivot sits on it; for example, viewport (0.25,
        // 0.6) is a quarter across and 60% up the parent.
        RectTransform rect = GetComponent<RectTransform>();
        Vector2 viewportPos = CameraControl.Instance.Camera.WorldToViewportPoint(worldPosition);
        rect.anchorMin = viewportPos;
        rect.anchorMax = viewportPos;
        rect.anchoredPosition = Vector2.zero;
    }

    public void FightClicked()
    {
        // The location is set before the fight starts, so the fight starts with this location as
        // current.
        SceneController.Instance.CurrentLocation = locationData;
        SceneController.Instance.StartFightWithStatusChecks();
    }

    public void ScoutClicked()
    {
        EncounterData encounter = locationData.encounter;
        SceneController.Instance.CurrentLocation = locationData;
        gameObject.SetActive(false);
        SceneController.Instance.ScoutPlayer(encounter.shipId, encounter.GetLocalizedName(), encounter.level, false, encounter.power, true);
    }

    public void ReplaceClicked()
    {
        // The coroutine runs on SceneController because this GameObject is deactivated just
        // before, and a coroutine on an inactive object would not run.
        gameObject.SetActive(false);
        SceneController.Instance.StartCoroutine(ReplaceInternal(locationData.locationId));
    }

    public void CloseClicked()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// After the server has swapped the opponent, the map state is fetched again and the location
    /// is set up anew with the new encounter.
    /// </summary>
    private IEnumerator ReplaceInternal(string locationId)
    {
        TitanWWW www = new TitanWWW(string.Format(Properties.instance.urls.client.replaceOpponent, locationId));
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, true));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Replace_Opponent"));
            // The exception ends the coroutine, so a failed request records no analytics and
            // triggers no sync or rebuild.
            throw new TitanException("Failed to replace opponent at " + locationId, www.answer.statusCode);
        }
        Analytics.ReplaceOpponent();
        yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncMapStateInternal());

        // Without a star map UI or location list, the synced state is kept but no location is
        // rebuilt.
        if (StarmapUi.Instance == null || StarmapUi.Instance.Locations == null)
        {
            yield break;
        }
        // The loop does not stop at the first match, so every location with this id is rebuilt.
        foreach (StarmapLocation location in StarmapUi.Instance.Locations)
        {
            if (location != null && location.LocationIDEquals(locationId))
            {
                if (location.Floater != null)
                {
                    // The old floater object is destroyed before Init rebuilds the location.
                    Destroy(location.Floater);
                }
                location.Init(location.ParentRegionId, false);
            }
        }
    }
}
