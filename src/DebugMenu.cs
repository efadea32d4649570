/*
 * Click and toggle handlers for a debug panel, which call other singletons directly. Some reset or
 * change player and ship data, then save or quit. Some show or hide parts of the scene. Some send
 * admin requests to the server and read the answer as soon as the wait call returns. Some write a
 * server address override or player id to PlayerPrefs and then quit or reload, so the change
 * applies on the next start. The renderer, room and text toggles cache what they hide, so each
 * must be switched off before it is switched back on. The cooldown factor persists between clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;

using TMPro;


public class DebugMenu : MonoBehaviour
{
    public GameObject uiFloaters;
    public GameObject worldFloaters;
    public Transform fbFriendsMenu;

    /// <summary>
    /// Filled only when a toggle hides its objects; the matching show call walks the same array
    /// instead of searching again, so it expects a hide first.
    /// </summary>
    private Renderer[] renderers;
    private Room[] rooms;
    private TextMeshProUGUI[] texts;

    /// <summary>
    /// Total multiplier applied so far to every room upgrade speed, relative to the loaded values;
    /// 1.0 means unscaled.
    /// </summary>
    private float cooldownFactor = 1.0f;

    /// <summary>
    /// Static, so it can be read without a DebugMenu instance; flipped by ToggleFailAllPurchases,
    /// which also relabels its button.
    /// </summary>
    public static bool failAllPurchases = false;

    /// <summary>
    /// Runs each time the panel is shown, so the Facebook ids are current.
    /// </summary>
    public void OnEnable()
    {
        TextMeshProUGUI fbText = transform.Find("FacebookID").GetComponent<TextMeshProUGUI>();

        // Shows LIVE when the app id equals that fixed string, DEV for any other value.
        fbText.text =
            $"Facebook App ID: {FacebookManager.Instance.facebookAppId} ({(FacebookManager.Instance.facebookAppId == "YOUR_FACEBOOK_APP_ID" ? "LIVE" : "DEV")})\nFacebook User ID: {FacebookManager.Instance.facebookUserID}";
    }

    /// <summary>
    /// Wipes saved preferences, puts the ship in its tutorial state and resets player data, then
    /// quits so the next launch starts from that state.
    /// </summary>
    public void SetupTutorialClicked()
    {
        PlayerPrefs.DeleteAll();
        SceneController.Instance.PlayerShip.DebugSetToTutorialState();
        PlayerDataManager.Instance.DebugSetToDefault();
        Application.Quit();
    }

    public void FinishTutorialClicked()
    {
        PlayerDataManager.Instance.SetTutorialStage(TutorialController.TutorialState.DONE);
        Application.Quit();
    }

    public void GiveResourcesClicked()
    {
        PlayerDataManager.Instance.DebugGiveResources();
        CommonUi.Instance.CloseAllOverlays();
        gameObject.SetActive(false);
    }

    public void ClearShipClicked()
    {
        SceneController.Instance.PlayerShip.Clear();
        SceneController.Instance.PlayerShip.SaveNetwork();
        // Invoked by name after 0.2 seconds, so renaming UpdateBuildNotifications breaks this call
        // without a compile error.
        BuildMenu.Instance.Invoke("UpdateBuildNotifications", 0.2f);
        CommonUi.Instance.CloseAllOverlays();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Hiding collects every Renderer found at that moment; showing re-enables only that collected
    /// set.
    /// </summary>
    public void SetRenderers(bool setEnabled)
    {
        if (!setEnabled)
        {
            renderers = FindObjectsOfType<Renderer>();
        }

        for (int i = 0; i < renderers.Length; ++i)
        {
            renderers[i].enabled = setEnabled;
        }
    }

    public void SetRooms(bool setEnabled)
    {
        if (!setEnabled)
        {
            rooms = FindObjectsOfType<Room>();
        }

        for (int i = 0; i < rooms.Length; ++i)
        {
            rooms[i].RoomModel.SetActive(setEnabled);
        }
    }

    public void SetTexts(bool setEnabled)
    {
        if (!setEnabled)
        {
            texts = FindObjectsOfType<TextMeshProUGUI>();
        }

        for (int i = 0; i < texts.Length; ++i)
        {
            // Texts whose name contains FPS stay visible, so the frame counter can still be read
            // with all other text hidden.
            if (texts[i].name.Contains("FPS"))
                continue;

            texts[i].enabled = setEnabled;
        }
    }

    public void SetUiFloaters(bool setEnabled)
    {
        uiFloaters.SetActive(setEnabled);
    }

    public void SetWorldFloaters(bool setEnabled)
    {
        worldFloaters.SetActive(setEnabled);
    }

    public void SetSceneContainer(bool setEnabled)
    {
        SceneController.Instance.SceneContainer.SetActive(setEnabled);
    }

    public void SetShipModel(bool setEnabled)
    {
        SceneController.Instance.PlayerShip.model.SetActive(setEnabled);
    }

    public void SetCorridors(bool setEnabled)
    {
        SceneController.Instance.PlayerShip.CorridorContainer.SetActive(setEnabled);

        // Only a fight has a second ship, so the opponent's corridors are toggled only in the
        // FIGHT scene.
        if (SceneController.Instance.CurrentScene == Scene.FIGHT)
        {
            SceneController.Instance.PlayerShip.otherShip.CorridorContainer.SetActive(setEnabled);
        }
    }

    public void SetFpsPanel(bool setEnabled)
    {
        transform.parent.Find("FpsPanel").gameObject.SetActive(setEnabled);
    }

    public void SetUi(bool setEnabled)
    {
        CommonUi.Instance.gameObject.SetActive(setEnabled);
        CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(setEnabled);
    }

    /// <summary>
    /// Reads the ship's current rooms each time rather than a cache; rooms with no icon are
    /// skipped.
    /// </summary>
    public void SetAbilityIcons(bool setEnabled)
    {
        Room[] rooms = SceneController.Instance.PlayerShip.Rooms;

        for (int i = 0; i < rooms.Length; ++i)
        {
            if (rooms[i].Icon != null)
            {
                rooms[i].Icon.gameObject.SetActive(setEnabled);
            }
        }
    }

    /// <summary>
    /// Passes level minus one with no bound here; DebugSetPlayerLevel gets the raw value.
    /// </summary>
    public void DowngradePlayerLevelClicked()
    {
        PlayerDataManager.Instance.DebugSetPlayerLevel(PlayerDataManager.Instance.Level - 1);
    }

    public void UpgradePlayerLevelClicked()
    {
        PlayerDataManager.Instance.DebugSetPlayerLevel(PlayerDataManager.Instance.Level + 1);
    }

    /// <summary>
    /// Score changes by one step per click in either direction.
    /// </summary>
    public void DowngradePlayerScoreClicked()
    {
        PlayerDataManager.Instance.DebugSetPlayerScore(PlayerDataManager.Instance.Score - 1);

    }

    public void UpgradePlayerScoreClicked()
    {
        PlayerDataManager.Instance.DebugSetPlayerScore(PlayerDataManager.Instance.Score + 1);
    }

    public void GivePremiumCurrencyClicked()
    {
        PlayerDataManager.Instance.DebugGivePremiumCurrency();
        CommonUi.Instance.CloseAllOverlays();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The panel closes whether or not a room was selected; without a selection only a warning is
    /// logged.
    /// </summary>
    public void DeleteSelectedClicked()
    {
        if (BuildUi.Instance.WorldInput.Selected != null)
        {
            SceneController.Instance.PlayerShip.DebugRemoveRoom(BuildUi.Instance.WorldInput.Selected.Room);
            SceneController.Instance.PlayerShip.SaveNetwork();
        }
        else
        {
            Debug.LogWarning("No room selected");
        }

        gameObject.SetActive(false);
    }

    public void DowngradeSelectedClicked()
    {
        if (BuildUi.Instance.WorldInput.Selected != null)
        {
            // Changes the selected room's level in place and then saves the ship, with no range
            // check here.
            BuildUi.Instance.WorldInput.Selected.Room.data.upgradeLevel--;
            SceneController.Instance.PlayerShip.SaveNetwork();
        }
        else
        {
            Debug.LogWarning("No room selected");
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Works in two phases, then saves and quits. First, for each room type outside the MODULE
    /// category, it builds new rooms while CanBuild allows. Then it upgrades every room except the
    /// bridge as far as the player level permits. If a built room cannot be fitted into the ship,
    /// that room is destroyed and its data removed, and all further building stops.
    /// </summary>
    public void MaxShip()
    {
        bool ok = true;

        Ship ship = SceneController.Instance.PlayerShip;

        // Enum.GetValues walks the room types in declaration order, which decides which types are
        // built before space runs out.
        foreach (RoomType roomType in Enum.GetValues(typeof(RoomType)))
        {
            if (roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            while (ship.ShipController.CanBuild(roomType))
            {
                RoomData roomData = ship.ShipController.NewRoomData(roomType);
                Room room = ship.BuildNewRoom(roomData);

                // A failed fit means the ship is full; later room types are skipped, but the
                // upgrade phase still runs.
                if (!ship.FitRoomInShip(room, true))
                {
                    DestroyImmediate(room.gameObject);
                    room.ParentShip.ShipController.RemoveRoom(roomData);
                    room.ParentShip.Rooms = null;
                    ok = false;
                    break;
                }
            }

            if (!ok)
            {
                break;
            }
        }

        // Read again after building, so rooms added above are upgraded too.
        Room[] rooms = ship.Rooms;

        for (int i = 0; i < rooms.Length; ++i)
        {
            if (rooms[i].data.roomType == RoomType.BRIDGE)
            {
                continue;
            }

            // Raises the level one step at a time while the next level is allowed; from level 3,
            // if level 4 is allowed and level 5 is not, the room ends at 4.
            while (ship.ShipController.CanUpgrade(rooms[i].data.roomType, rooms[i].data.upgradeLevel + 1, PlayerDataManager.Instance.Level))
            {
                rooms[i].data.upgradeLevel++;
            }

            // Each room is also marked finished and not destroyed, so it is usable at once.
            rooms[i].data.buildFinished = true;
            rooms[i].data.destroyed = false;
        }

        ship.SaveNetwork();

        Application.Quit();
    }

    public void ResetAchievementFullClicked()
    {
        PlayerDataManager.Instance.DebugResetAchievementFull();
    }

    public void ResetAchivementsCollectClicked()
    {
        PlayerDataManager.Instance.DebugResetAchievementCollection();
    }

    public void GooglePlaySignInClicked()
    {
    }

    public void GameCenterSignInClicked()
    {
        // The callback only logs the result; nothing else depends on the sign-in.
        Social.localUser.Authenticate((bool success) =>
        {
            if (success)
            {
                Debug.Log("Game Center Login Successful - user " + Social.localUser.userName + " (id " + Social.localUser.id + ")");
            }
            else
            {
                Debug.Log("Game Center Login Failed");
            }
        });
    }

    public void CancelNotificationClicked()
    {
    }

    public void FireNotificationClicked()
    {
        // Schedules a test notification ten seconds after the game's current time.
        NotificationManager.Instance.FireNotification("test message", "test title", TitanTime.TitanNow().AddSeconds(10), NotificationType.STORAGE_FULL);
    }

    public void TriggerReconquerClicked()
    {
        string url = string.Format(Properties.instance.urls.admin.triggerReconquering, PlayerDataManager.Instance.Uuid);
        var www = new TitanWWW(url);
        CommunicationUtils.WaitForAdminRequest(www, 0);

        if (www.answer.isSuccess)
        {
            Debug.Log("Trigger stats : " + www.answer.text);
        }
        else
        {
            Debug.LogError("Trigger failed");
        }
    }

    public void SendLogClicked()
    {
        SceneController.Instance.SendLogsByMail();
    }


    /// <summary>
    /// Removes the server override and the stored player id together, then quits so the next launch
    /// uses the default server.
    /// </summary>
    public void ClearServerClicked()
    {
        PlayerPrefs.DeleteKey("FORCE_SERVER_ADDRESS");
        PlayerPrefs.DeleteKey("PLAYER_ID");

        Application.Quit();
    }

    public void ForceStableClicked()
    {
        PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://prod.gameserver.example");
        // The player id is deleted along with the address change, so the next launch does not
        // carry an id over from the previous server.
        PlayerPrefs.DeleteKey("PLAYER_ID");
        Application.Quit();
    }

    public void ForceDevClicked()
    {
        PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://dev.gameserver.example");
        PlayerPrefs.DeleteKey("PLAYER_ID");
        Application.Quit();
    }

    public void ForceEdgeClicked()
    {
        PlayerPrefs.SetString("FORCE_SERVER_ADDRESS", "https://edge.gameserver.example");
        PlayerPrefs.DeleteKey("PLAYER_ID");
        Application.Quit();
    }

    public void UpdateCorridorsClicked()
    {
        SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
        SceneController.Instance.PlayerShip.UpdateCorridors(false);
    }

    /// <summary>
    /// Hides the shared UI and this panel's parent for five seconds, then shows them again.
    /// </summary>
    public void HideAllUiClicked()
    {
        CommonUi.Instance.gameObject.SetActive(false);
        transform.parent.gameObject.SetActive(false);

        // Started on SceneController rather than here, because a coroutine stops when its object
        // is deactivated, and this object's parent was just switched off.
        SceneController.Instance.StartCoroutine(EnableAllUi());
    }

    private IEnumerator EnableAllUi()
    {
        yield return new WaitForSeconds(5f);

        CommonUi.Instance.gameObject.SetActive(true);
        transform.parent.gameObject.SetActive(true);
    }

    public void DebugRooms()
    {
        BuildMenu.Instance.DebugRooms = !BuildMenu.Instance.DebugRooms;
    }

    public void GoToAppStoreClicked()
    {
        SceneController.Instance.ReloadApplication();
    }

    public void ToggleFailAllPurchases()
    {
        failAllPurchases = !failAllPurchases;
        transform.Find("ButtonContainer/TogglePurchaseFail/Text").GetComponent<TextMeshProUGUI>().text =
            "Fail All Purchases (" + (failAllPurchases ? "on" : "off") + ")";
    }

    public void AddRandomHero()
    {
        string url = string.Format(Properties.instance.urls.admin.addRandomHero, PlayerDataManager.Instance.Uuid);
        var www = new TitanWWW(url);
        CommunicationUtils.WaitForAdminRequest(www, 0);

        if (www.answer.isSuccess)
        {
            // The answer is read as hero data and serialized again only for the log; the inventory
            // is then resynced from its own source.
            var response = JsonConvert.DeserializeObject<Hero.HeroData>(www.answer.text);
            Debug.Log("Hero received : \n" + JsonConvert.SerializeObject(response));
            HeroSelectionLine.Instance.SyncHeroInventory();
        }
        else
        {
            Debug.LogError("Trigger failed");
        }
    }

    public void ResetFusionTuto()
    {
        string url = string.Format(Properties.instance.urls.admin.resetFusionTuto, PlayerDataManager.Instance.Uuid);
        var www = new TitanWWW(url);
        CommunicationUtils.WaitForAdminRequest(www, 0);
        Debug.Log($"RESET FUSION TUTO SUCCESS : {www.answer.isSuccess}");
        // The local flag is cleared even when the server request fails; only the log shows the
        // result.
        PlayerDataManager.Instance.FusionTutorialDone = false;
    }

    public void ResetEvolutionTuto()
    {
        string url = string.Format(Properties.instance.urls.admin.resetEvolutionTuto, PlayerDataManager.Instance.Uuid);
        var www = new TitanWWW(url);
        CommunicationUtils.WaitForAdminRequest(www, 0);
        Debug.Log($"RESET EVOLUTION TUTO SUCCESS : {www.answer.isSuccess}");
        PlayerDataManager.Instance.EvolutionTutorialDone = false;
    }

    public void GetAllHeroes()
    {
        var www = new TitanWWW(string.Format(Properties.instance.urls.admin.addAllHeroes, PlayerDataManager.Instance.Uuid));
        CommunicationUtils.WaitForAdminRequest(www, 0);
        Debug.Log($"Get all Heroes SUCCESS : {www.answer.isSuccess}");
        HeroSelectionLine.Instance.SyncHeroInventory();
    }

    /// <summary>
    /// Each click raises the factor by 0.2, and once it reaches 4.0 it wraps back to 0.2. Every
    /// upgrade speed is divided by the old factor and multiplied by the new one. Going from 1.0 to
    /// 1.2, a base speed of 10 becomes 10 / 1.0 × 1.2 = 12. On the next click it becomes 12 / 1.2 ×
    /// 1.4 = 14, so the speed always equals base × factor.
    /// </summary>
    public void ChangeCooldowns()
    {
        float lastFactor = cooldownFactor;

        // Resetting to zero before the add makes the wrap land on 0.2, never on zero, so the next
        // click never divides by zero.
        if (cooldownFactor >= 4.0f)
        {
            cooldownFactor = 0.0f;
        }

        cooldownFactor += 0.2f;

        foreach (RoomType roomType in Enum.GetValues(typeof(RoomType)))
        {
            UpgradeValue.RoomProperties properties = RoomPropertiesManager.Instance.GetRoomProperties(roomType);

            foreach (UpgradeValue.RoomUpgradeValue upgradeValue in properties.upgradeValues)
            {
                upgradeValue.speed = (upgradeValue.speed / lastFactor) * cooldownFactor;
            }
        }

        // Rounded to one decimal because repeated float additions of 0.2 drift slightly from exact
        // tenths.
        transform.Find("ButtonContainer/CooldownFactor/Text").GetComponent<TextMeshProUGUI>().text =
            "Cooldown factor " + Math.Round(cooldownFactor, 1);
    }

    public void ClearPlayerPrefs()
    {
        PlayerPrefs.DeleteAll();
    }

    public void ClearAssetBundles()
    {
        // Empties Unity's download cache, then reloads so bundles are fetched again.
        Caching.CleanCache();

        SceneController.Instance.ReloadApplication();
    }

    public void SetPlayerId()
    {
        // Stores the typed id and removes the Facebook and vendor id keys before reloading,
        // leaving the typed id as the only stored identity.
        PlayerPrefs.SetString("PLAYER_ID", transform.Find("ButtonContainer/PlayerId").GetComponent<InputField>().text);
        PlayerPrefs.DeleteKey("PLAYER_PREFS_KEY_FACEBOOK_ID");
        PlayerPrefs.DeleteKey("VENDOR_ID");
        SceneController.Instance.ReloadApplication();
    }

    public void LoginToFacebook()
    {
        FacebookManager.Instance.LoginToFB(() => { });
        gameObject.SetActive(false);
    }

    public void LogoutFacebook()
    {
        if (FacebookManager.Instance.isLoggedIn)
        {
            FacebookManager.Instance.Logout();
        }
    }

    public void ShowFriendsList()
    {
        // Friend i is written into child i of the button container, so the container needs at
        // least as many children as the list has friends.
        FacebookManager.Instance.GetFriendsListWithInstalledApp((List<FacebookFriend> result) =>
        {
            fbFriendsMenu.gameObject.SetActive(true);
            Transform buttonParent = fbFriendsMenu.Find("ButtonContainer");

            for (int i = 0; i < result.Count; i++)
            {
                buttonParent.GetChild(i).Find("Name").GetComponent<TextMeshProUGUI>().text = result[i].friendName;

                FacebookManager.Instance.SetFriendsPicture(result[i],
                    buttonParent.GetChild(i).Find("Picture").GetComponent<RawImage>());
            }
        }, true);
    }

    public void ShowInviteFriendsDialog()
    {
        FacebookManager.Instance.InviteFriends();
    }

    public void CloseFriendsList()
    {
        fbFriendsMenu.gameObject.SetActive(false);
    }

    public void ShowGoogleAcheivementPanel()
    {
        GooglePlayManager.Instance.ShowAchievementPanel();
    }

    public void ShowVideoAd()
    {
        Debug.Log("Video Ad available: " + AdManager.Instance.VideoAdAvailable());
        // Logs whether an ad is ready, then asks for a DEBUG-type ad either way; the callback only
        // logs the outcome.
        AdManager.Instance.ShowVideoAd(AdManager.AdType.DEBUG, (success) => { Debug.Log("Debug Video add finished. Successfull: " + success); });
    }

    public void ValidateVideoAd()
    {
        AdManager.Instance.ValidateVideoAdIntegration();
    }

    public void SetRandomSkin()
    {
    }

    public void ResetSkin()
    {
        SceneController.Instance.PlayerShip.ResetShipSkin();
    }

    public void ClearUnconfirmedPurchases()
    {
        IapController.Instance.DebugConsumeAllPurchases();
    }
}
