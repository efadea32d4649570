/*
 * Runs one ship battle from entry payment to the final report. PayFightAndStartOnServer pays the
 * entry cost, and StartFightOnServerInternal sets up rooms, UI and the intro before asking the
 * server for a battle id. Update starts the fight once the preparation window has passed, and also
 * watches both bridges and the timer: a lost player bridge or a timeout goes to ConfirmRevive, a
 * lost enemy bridge to EndGame. Revive pays for a second chance and re-enters StartFight in a
 * short form that keeps the counters. EndGame plays the ending while EndGameInternal applies
 * rewards, posts the report and logs analytics, with CurrentBattleId, Gameover and the frozen
 * scene state shared between these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class FightController : MonoBehaviour {
    /// <summary>
    /// Set in Awake, so the most recently awakened controller is the one other code reaches through
    /// Instance.
    /// </summary>
    public static FightController Instance { get; private set; }

    /// <summary>
    /// Seconds after FightStartTime before Update treats the fight as timed out; it is written by
    /// PayFightAndStartOnServer.
    /// </summary>
    public float maxBattleTime;
    /// <summary>
    /// Wall-clock start taken from TitanTime at full StartFight; EndGameInternal subtracts it from
    /// the end time to get the battle length.
    /// </summary>
    private DateTime fightStartedTime;
    /// <summary>
    /// Milliseconds subtracted from the wall-clock battle length in EndGameInternal and reset to
    /// zero at each full StartFight.
    /// </summary>
    public long PauseTimeMS;

    /// <summary>
    /// Set once by EndGame; while true, Update only counts frames and skips every end, timeout and
    /// start check.
    /// </summary>
    public bool Gameover { get; private set; }

    public bool Victory { get; private set; }

    /// <summary>
    /// Static and shared across the fight flow; the intro, ConfirmRevive and EndGame set it true,
    /// while the intro end, Revive and a delayed FreezeScene clear it.
    /// </summary>
    public static bool currentlyAnimating;

    /// <summary>
    /// Set by StartFightOnServerInternal after all rooms and UI are built; Update never starts the
    /// fight while it is false.
    /// </summary>
    public bool HeroSelectionFinished;

    /// <summary>
    /// Destroyed rooms grouped by room type, filled by RoomDestroyed and emptied by Revive.
    /// </summary>
    public Dictionary<RoomType, List<Room>> DestroyedRooms { get; private set; }

    /// <summary>
    /// Time.time of the last StartFight or Revive, used by Update for the maxBattleTime timeout.
    /// </summary>
    public float FightStartTime { get; private set; }
    public bool FightStarted { get; private set; }
    public float IntroDuration = 2.0f;

    /// <summary>
    /// False only between a Revive and the next StartFight; in that window Update can call
    /// StartFight again and StartFight takes its short restart path.
    /// </summary>
    public bool FightStartedAfterRevive { get; private set; }

    /// <summary>
    /// During the exit animation it holds float.MaxValue so the preparation check in Update can
    /// never pass; afterwards it is set to the end of the intro.
    /// </summary>
    public float PreparationStartTime { get; set; }

    public GameObject thermalBeam;
    public GameObject thermalBeamDisperse;
    /// <summary>
    /// Reset at full StartFight and reported in the battle-end analytics.
    /// </summary>
    public int ThermalBeamCounter;

    public GameObject megaBombProjectile;

    public GameObject megaBombExplosion;
    /// <summary>
    /// Reset at full StartFight and reported in the battle-end analytics.
    /// </summary>
    public int MegaBombCounter;

    public string FightStartOrigin { get; private set; }

    /// <summary>
    /// Raised only on paid revives; it sets the doubling revive price and is sent with the
    /// battle-end analytics.
    /// </summary>
    public int ReviveCounter { get; private set; }

    /// <summary>
    /// Frames counted in the current window of roughly one second; Update turns it into an FPS
    /// sample.
    /// </summary>
    private int framesDuringLastSecond;
    private float framesDuringLastSecondStartTime;

    /// <summary>
    /// Frames since the full StartFight, divided by elapsed time in EndGameInternal to get the
    /// average FPS.
    /// </summary>
    private int totalFramesDuringBattle;
    private float totalFramesDuringBattleStartTime;

    /// <summary>
    /// Lowest one-second FPS sample; StartFight seeds it with float.MaxValue so the first sample
    /// always replaces it.
    /// </summary>
    private float minFPSDuringBattle;

    /// <summary>
    /// Filled from the finish-battle response in EndGameInternal; null if the response holds no
    /// treasure box.
    /// </summary>
    public Loot treasureBoxLoot;

    /// <summary>
    /// When true, a failed start request is retried every five seconds instead of ending the fight;
    /// EndGameInternal clears it, which also stops the retry loop.
    /// </summary>
    public bool AdWatchedToStartFightLoopServerRequest;

    /// <summary>
    /// Static flag that is true only while an expedition finish-battle request is in flight.
    /// </summary>
    public static bool WaitingForBattleFinishedRequest = false;

    public bool alreadyRevivedThisFight;

    /// <summary>
    /// Shape of the finish-battle response, read only for its treasureBox field.
    /// </summary>
    public class TreasureBoxMap {
        public Loot treasureBox;
    }

    /// <summary>
    /// Shape of the start-battle response; only battleId and, for event locations, rewards are read
    /// here.
    /// </summary>
    private class ReceivedBattleData {
        public string battleId;
        public Loot rewards;
        public ShipData shipData; //Necessary to enable the instant AI Upgrade on the bridge balance sheet
    }

    /// <summary>
    /// Body posted when a battle finishes; enemyRoomHealths is filled only for event locations and
    /// left null otherwise.
    /// </summary>
    private class FinishBattleData {
        public string battleId;
        public string battleLog;
        public bool victory;
        public Dictionary<string, float> enemyRoomHealths;
    }

    /// <summary>
    /// Body of a paid revive request, carrying only the current battle id.
    /// </summary>
    private class ReviveData {
        public string battleId;
    }

    /// <summary>
    /// Resets per-scene state. FightStartedAfterRevive starts true so the first StartFight runs its
    /// full setup rather than the short post-revive path.
    /// </summary>
    internal void Awake() {
        Instance = this;
        FightStarted = false;
        AdWatchedToStartFightLoopServerRequest = false;
        FightStartedAfterRevive = true;
        currentlyAnimating = false;
        FightStartOrigin = string.Empty;
        DestroyedRooms = new Dictionary<RoomType, List<Room>>();
        treasureBoxLoot = null;
    }
    
    /// <summary>
    /// Resets the player's exhaust, then, outside the tutorial's first fight, hides the player ship
    /// and UI and shows hero selection. In the tutorial's first fight it returns early, so the ship
    /// stays visible and no selection UI is opened.
    /// </summary>
    internal void Start() {
        SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.SetExhaustEffect(Ship.ExhaustEffect.Normal, 0));
        if (TutorialController.Instance!=null && TutorialController.Instance.CurrentState == TutorialController.TutorialState.FIRST_FIGHT) { return; }

        SceneController.Instance.PlayerShip.gameObject.SetActive(false);
        SceneController.Instance.StartCoroutine(FightUi.Instance.HideUi(false));

        // Cleared until StartFightOnServerInternal has initialised the battle, which keeps Update
        // from calling StartFight during selection.
        HeroSelectionFinished = false;
        FightHeroSelectionUI.Instance.Show();
    }
    
    /// <summary>
    /// Intro timeline with IntroDuration 2: wait 0.1s, then 2s camera and ship tweens; at 1s the
    /// player roof fades out over 1s; at 1.5s all weapons rotate back over 0.5s; at 2s the camera
    /// is re-enabled, health bars appear, the scene freezes and the UI is shown.
    /// </summary>
    private IEnumerator AnimateFightIntro() {
        alreadyRevivedThisFight = false;

        currentlyAnimating = true;
        //Wait to avoid room animations around revive window
        yield return new WaitForSeconds(0.1f);

        // The scene is unfrozen only for the intro's motion and frozen again at its end, so crew
        // and effects stay still until StartFight unfreezes it.
        UnfreezeScene();
        foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
            room.FightRoom.ShowHealthBar(false);
        }
        // Both ships tween their x to 0; the player ship starts 70 units to the left because of
        // ResetShipAnimations, so it slides in from off screen.
        CameraControl.Instance.CenterOnPos(Vector3.zero, 1f);
        LeanTween.move(CameraControl.Instance.gameObject, CameraControl.Instance.CameraTargetPos, IntroDuration).setEase(LeanTweenType.easeOutQuart);
        LeanTween
            .moveX(SceneController.Instance.EnemyShip.gameObject, 0, IntroDuration).setEase(LeanTweenType.easeOutQuart);
        LeanTween
            .moveX(SceneController.Instance.PlayerShip.gameObject, 0, IntroDuration)
            .setEase(LeanTweenType.easeOutQuart);

        // let roof mask emitter and plasma beams emit towards the top
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsR) {
            // Weapons start rotated to point upward, then rotate back to their default direction
            // later in the intro.
            go.transform.localEulerAngles = new Vector3(0, 0, 90);
        }
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsL) {
            go.transform.localEulerAngles = new Vector3(0, 0, 90);
        }
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsC) {
            go.transform.localEulerAngles = new Vector3(0, -90, 0);
        }
        yield return new WaitForSeconds(IntroDuration/2.0f);
        // Fade roof away from starting pos
        SceneController.Instance.PlayerShip.FadeRoofAlpha(0, IntroDuration/2.0f); 

        yield return new WaitForSeconds(IntroDuration/4.0f);
       
        // let roof mask emitter and plasma beams emit back to default dir
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsR) {
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 0f, 0f), IntroDuration / 4.0f);
        }
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsL) {
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 0f, 0f), IntroDuration / 4.0f);
        }
        foreach (GameObject go in SceneController.Instance.PlayerShip.WeaponsC) {
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 0f, 0f), IntroDuration / 4.0f);
        }
        foreach (GameObject go in SceneController.Instance.EnemyShip.WeaponsR) {
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 0f, 0f), IntroDuration / 4.0f);
        }
        foreach (GameObject go in SceneController.Instance.EnemyShip.WeaponsL) {
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 0f, 0f), IntroDuration / 4.0f);
        }
        foreach (GameObject go in SceneController.Instance.EnemyShip.WeaponsC) {
            // Enemy centre weapons return to a 180 degree y rotation instead of zero, so they face
            // the opposite way to the player's.
            LeanTween.rotateLocal(go.gameObject, new Vector3(0f, 180f, 0f), IntroDuration / 4.0f);
        }

        yield return new WaitForSeconds(IntroDuration/4.0f);
        // Undoes the camera disable in ResetShipAnimations, once the scripted camera tween has
        // finished.
        CameraControl.Instance.enabled = true;
        
        foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
            room.FightRoom.ShowHealthBar(true);
        }
        foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
            room.FightRoom.ShowHealthBar(true);
        }
        
        currentlyAnimating = false;
        FreezeScene();
        // Runs ShowUi on the SceneController so it is not tied to this component's coroutines.
        yield return SceneController.Instance.StartCoroutine(FightUi.Instance.ShowUi(true));
    }

    /// <summary>
    /// Starts freezeSceneInternal on this component, so a delayed freeze is dropped if this object
    /// is disabled before the delay ends.
    /// </summary>
    public void FreezeScene(float delay = 0, bool setCurrentlyAnimatingFalse = false) {
        if (setCurrentlyAnimatingFalse) {
            StartCoroutine(freezeSceneInternal(delay, true));
        }
        else {
            StartCoroutine(freezeSceneInternal(delay));
        }
    }

    private IEnumerator freezeSceneInternal(float delay, bool setCurrentlyAnimatingFalse = false) {
        // WaitForSeconds uses scaled time, so with Time.timeScale at 0.001 a delay of 1 takes
        // about 1000 real seconds.
        yield return new WaitForSeconds(delay);
        if (setCurrentlyAnimatingFalse) {
            currentlyAnimating = false;
        }

        // Freezing pauses the motion effect and exhaust particles instead of stopping them, so
        // UnfreezeScene can resume them where they were.
        CameraControl.Instance.MotionEffect.Pause();
        foreach (ParticleSystem ps in SceneController.Instance.PlayerShip.NormalExhaustContainer.gameObject.GetComponentsInChildren<ParticleSystem>()) {
            ps.Pause();
        }
        foreach (ParticleSystem ps in SceneController.Instance.EnemyShip.NormalExhaustContainer.gameObject.GetComponentsInChildren<ParticleSystem>()) {
            ps.Pause();
        }

        // Crew arrays may be null and may hold null entries; disabling each CrewHero component
        // stops its per-frame behaviour.
        if (SceneController.Instance.PlayerShip.FightShip.Crew != null) {
            foreach (CrewHero c in SceneController.Instance.PlayerShip.FightShip.Crew) {
                if (c != null) { c.enabled = false; }
            }
        }
        if (SceneController.Instance.EnemyShip.FightShip.Crew != null) {
            foreach (CrewHero c in SceneController.Instance.EnemyShip.FightShip.Crew) {
                if (c != null) { c.enabled = false; }
            }
        }
    }

    /// <summary>
    /// Reverses freezeSceneInternal. It also activates the motion effect object, which OnDisable
    /// deactivates, so it shows again in the next fight.
    /// </summary>
    public void UnfreezeScene() {
        if (SceneController.Instance.PlayerShip.FightShip.Crew != null) {
            foreach (CrewHero c in SceneController.Instance.PlayerShip.FightShip.Crew) {
                c.enabled = true;
            }
        }
        if (SceneController.Instance.EnemyShip.FightShip.Crew != null) {
            foreach (CrewHero c in SceneController.Instance.EnemyShip.FightShip.Crew) {
                c.enabled = true;
            }
        }
        CameraControl.Instance.MotionEffect.gameObject.SetActive(true);
        CameraControl.Instance.MotionEffect.Play();

        foreach (ParticleSystem ps in SceneController.Instance.PlayerShip.NormalExhaustContainer.gameObject.GetComponentsInChildren<ParticleSystem>()) {
            ps.Play();
        }
        foreach (ParticleSystem ps in SceneController.Instance.EnemyShip.NormalExhaustContainer.gameObject.GetComponentsInChildren<ParticleSystem>()) {
            ps.Play();
        }
    }

    /// <summary>
    /// Counts frames first, so FPS stats keep updating after Gameover. A sample is taken once more
    /// than a second has passed; for example 55 frames over 1.02s gives about 53.9 FPS, and
    /// minFPSDuringBattle keeps the lowest sample.
    /// </summary>
    internal void Update() {
        //Get Device FPS
        framesDuringLastSecond++;
        totalFramesDuringBattle++;
        if (Time.time > framesDuringLastSecondStartTime + 1.0f) {
            var FPS = (float)framesDuringLastSecond / (Time.time - framesDuringLastSecondStartTime);
            minFPSDuringBattle = Math.Min(FPS, minFPSDuringBattle);
            framesDuringLastSecondStartTime = Time.time;
            framesDuringLastSecond = 0;
        }

        // After EndGame sets Gameover, no end, timeout or start check runs again.
        if (Gameover) { return; }
        // A player bridge at or below zero is a defeat. ConfirmRevive is started again every frame
        // this holds, but it only acts while the enemy AI is enabled, and its first run disables
        // the AI, so later starts do nothing.
        if (SceneController.Instance.PlayerShip.Bridge.FightRoom.CurrentHp <= 0) {
            CrewHero[] members = SceneController.Instance.PlayerShip.FightShip.Crew;
            if (members != null) {
                for (int i = 0; i < members.Length; i++) {
                    if (members[i] != null && members[i].WorldFloater != null) {
                        members[i].WorldFloater.SetActive(false);
                        members[i].enabled = false;
                    }
                }
            }
            StartCoroutine(ConfirmRevive(EndGameReason.DEFEAT));
        } else if (SceneController.Instance.EnemyShip.Bridge.FightRoom.CurrentHp <= 0) {

            // Victory is not declared while the revive panel is open. Because EndGame sets
            // Gameover before yielding, the next frame returns early and EndGame is not called
            // twice from here.
            if (!FightUi.Instance.revivePanel.gameObject.activeSelf)
            {
                CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "WON");
                StartCoroutine(EndGame(true, EndGameReason.VICTORY));
            }
        }

        // Timeout goes through the same revive offer as a defeat, again guarded by the enemy AI
        // check in ConfirmRevive.
        if (FightStarted && Time.time - FightStartTime > maxBattleTime) {
            StartCoroutine(ConfirmRevive(EndGameReason.TIME_OUT));
        }

        // Starts the fight once the preparation window has passed, both before the first start and
        // after a revive. HeroSelectionFinished keeps this check from firing during hero
        // selection.
        if ((!FightStarted || !FightStartedAfterRevive) && Time.time - PreparationStartTime > Properties.instance.preparationPhaseLength && HeroSelectionFinished) {
            StartFight("PrepEnd");
        }

        //If no Alive Abilities left on the enemy ship and the Enemy ship has more than 10 health at this point
        if (FightStarted && SceneController.Instance.EnemyShip.FightShip.AllUseableAbilitiesDestroyed && SceneController.Instance.EnemyShip.Bridge.FightRoom.CurrentHp > 10f) {
            //Kill enemy Bridge (roughly) in 2s
            var damage =  Time.deltaTime * SceneController.Instance.EnemyShip.Bridge.FightRoom.MaxHp / 2f;
            // At MaxHp/2 per second the enemy bridge falls at about half its full health each
            // second. The cap at CurrentHp - 1 means this step alone never reaches zero, and it
            // stops once the bridge is at or below 10 HP. For example, MaxHp 1000 with a 0.02s
            // frame deals 10.
            SceneController.Instance.EnemyShip.Bridge.FightRoom.Damage(Mathf.Min(damage, SceneController.Instance.EnemyShip.Bridge.FightRoom.CurrentHp - 1f), false, false, false);
        }

        //If no Alive Abilities left on the player ship
        if (FightStarted && SceneController.Instance.PlayerShip.FightShip.AllUseableAbilitiesDestroyed) {
            //Kill own Bridge (roughly) in 6s
            var damage = Time.deltaTime * SceneController.Instance.PlayerShip.Bridge.FightRoom.MaxHp / 6f ;
            // Uncapped drain of MaxHp/6 per second, so a player with no usable abilities reaches
            // zero HP and enters the defeat branch above.
            SceneController.Instance.PlayerShip.Bridge.FightRoom.Damage(damage, false, false, false);
        }
    }

    /// <summary>
    /// Plays the loss beat and opens the revive offer: the camera focuses the player, the enemy AI
    /// stops, health bars hide and retreat is blocked. After two seconds the scene freezes and time
    /// runs at 0.001 while the panel is shown.
    /// </summary>
    public IEnumerator ConfirmRevive(EndGameReason reason) {
        if (SceneController.Instance.EnemyShip.FightShip.FightAi.enabled) {
            // Focus player ship
            CameraControl.Instance.CenterOnPos(SceneController.Instance.PlayerShip.transform.position, 1f);
            currentlyAnimating = true;
            // Play player ship damage animation
            SceneController.Instance.PlayerShip.PlayDamageAnimation();
            // Stop enemy shooting
            SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = false;

            // Hide health bars
            foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
                room.FightRoom.ShowHealthBar(false);
            }

            // Disable retreat
            FightUi.Instance.retreatButton.SetInteractable(false);

            // Waits in normal time so the damage animation plays before slow motion starts.
            yield return new WaitForSeconds(2);
            FreezeScene();
            // Slow down time
            Time.timeScale = 0.001f;

            // Ensure slow motion has effect (edge cases may prevent this)
            yield return new WaitForSeconds(0.001f);

            // Unfreeze camera, so it can target the player
            CameraControl.Instance.enabled = true;

            // The panel is passed the reason, so a timeout and a destroyed bridge both go through
            // the same offer.
            FightUi.Instance.ShowRevivePanel(reason);
        }
    }

    /// <summary>
    /// Restores the player for another round. ReviveInternal runs synchronously up to its first
    /// yield, so on a paid revive the gems are charged and ReviveCounter incremented before the log
    /// line below reads it.
    /// </summary>
    public void Revive(bool adWatched = false) {
        SceneController.Instance.PlayerShip.FightShip.AllUseableAbilitiesDestroyed = false;

        StartCoroutine(ReviveInternal(adWatched));
        FightUi.Instance.CloseRevivePanel();
        FreezeScene();
        // Leaves FightStarted true but marks the fight as waiting for a restart; Update then calls
        // StartFight, which re-enables the AI and unfreezes the scene without resetting the
        // counters.
        FightStartedAfterRevive = false;
        CombatLog.Instance.Log(CombatLog.EventType.REVIVE, true, "revived:" + ReviveCounter);

        // Resets the timeout clock so the revived round gets a fresh maxBattleTime.
        FightStartTime = Time.time;

        // Just in case rest some after effects
        Projectile[] projectiles = FindObjectsOfType<Projectile>();
        for (int i = 0; i < projectiles.Length; i++) {
            ObjectPoolManager.Instance.Reset(projectiles[i].gameObject);
        }

        StayEffect[] stayEffects = FindObjectsOfType<StayEffect>();
        foreach (StayEffect se in stayEffects) {
            ObjectPoolManager.Instance.Reset(se.gameObject);
        }

        DestroyedRooms.Clear();
        // Destroyed rooms are revived first, then every room is healed by MaxHp times
        // reviveHealFactor, whether or not it was destroyed.
        for (int i = 0; i < SceneController.Instance.PlayerShip.Rooms.Length; i++) {
            if (SceneController.Instance.PlayerShip.Rooms[i].FightRoom.IsDestroyed) {
                SceneController.Instance.PlayerShip.Rooms[i].FightRoom.Revive();
            }
            SceneController.Instance.PlayerShip.Rooms[i].FightRoom.Heal(SceneController.Instance.PlayerShip.Rooms[i].FightRoom.MaxHp * GameSettingsManager.Instance.GameSettings.fightSettings.reviveHealFactor, true);
        }

        // Each crew member is reassigned to its hero's room, registered as that room's crew, fully
        // charged and moved back into the ability room.
        foreach (CrewHero c in SceneController.Instance.PlayerShip.FightShip.Crew) {
            c.SetTask(c.Hero.GetAssignedRoom().FightRoom);
            c.Hero.GetAssignedRoom().FightRoom.crewHero = c;
            c.Hero.GetAssignedRoom().FightRoom.UpdateExternalInfluence();
            c.CurrentTask.FullCharge();
            c.RepositionHeroInAbilityRoom();
        }

        currentlyAnimating = false;
        // Set last, after the healing and crew reset.
        alreadyRevivedThisFight = true;
    }

    /// <summary>
    /// Paid path: charges gems locally, then posts the revive with the battle id to a URL chosen by
    /// location type. Ad path: posts to the video-ad callback URL without a body. A failed response
    /// resyncs, returns to the starmap and throws.
    /// </summary>
    private IEnumerator ReviveInternal(bool adWatched) {
        // not watched an ad? revive costs
        int cost = 0;
        TitanWWW request;
        if (!adWatched) {

            // The gems are paid locally, the server is told the Battle Id of the revive
            cost =Mathf.RoundToInt( GameSettingsManager.Instance.GetReviveBaseCost() * Mathf.Pow(2, Instance.ReviveCounter));
            CurrencyBag bag = new CurrencyBag {gems = cost};
            PlayerDataManager.Instance.PayLocal(bag, CurrencySink.REVIVE);
            ReviveCounter++;

            //We need to wait a certain amount of time to get the battleId 
            float waitEndTime = Time.time + 10 * Time.timeScale;
            while (SceneController.Instance.CurrentBattleId == null && Time.time < waitEndTime) {
                // Polls about every 0.1 real seconds for the id that StartFightOnServerInternal
                // sets when its start request returns.
                yield return new WaitForSeconds(0.1f * Time.timeScale);
            }
            if (SceneController.Instance.CurrentBattleId == null) {
                Debug.LogWarning("Battle id is still null - sending revive call without it");
            }
            var data = new ReviveData {
                battleId = SceneController.Instance.CurrentBattleId
            };

            string url;
            // check if we are in an event
            if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID) {
                url = Properties.instance.urls.client.battle.reviveEventBattle;
            } else if (SceneController.Instance.CurrentLocation.IsExpedition()) {
                url = Properties.instance.urls.client.expeditions.reviveExpeditionBattle;
                // The expedition URL is a format string that takes the current expedition id.
                url = string.Format(url, SceneController.Instance.CurrentExpeditionId);
            } else if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.leagueFakeLocationID) {
                url = Properties.instance.urls.client.battle.reviveLeagueBattle;
            } else {
                url = Properties.instance.urls.client.battle.reviveBattle;
            }

            request = new TitanWWW(url, data);
        } else {
            // Lowercased ad type name fills the callback URL's format placeholder.
            string url = string.Format(Properties.instance.urls.client.videoAdCallback, AdManager.AdType.REVIVE.ToString().ToLower());
            request = new TitanWWW(url);
        }


        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
        // no service response == failure
        if (!request.answer.isSuccess) {
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            SceneController.Instance.SwitchToStarmapScene();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Send_Fight_Result_Fail"));
            throw new TitanException("Failed to revive on server", request.answer.statusCode);
        } else {
            // Analytics record the gem cost, which stays 0 for ad revives.
            if (SceneController.Instance.CurrentLocation.IsExpedition()) {
                Analytics.ExpeditionRevive(cost);
            } else {
                Analytics.NormalRevive(cost);
            }
        }
    }

    /// <summary>
    /// Ends the battle once. A repeated call resyncs with the server and leaves for the starmap
    /// instead of reporting again. The first call sets Gameover, starts EndGameInternal for the
    /// server side, clears fight markers and crew, then plays the win or loss animation.
    /// </summary>
    public IEnumerator EndGame(bool victoryIn, EndGameReason reason) {
        
        // prevent multiple calls for EndGame routine
        if (Gameover) {
            Debug.Log("Tried To Send Battle Report Twice!!!");
            //Make sure that gems can't be gained our events aren't rewarded twice
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            SceneController.Instance.SwitchToStarmapScene();
            yield break;
        }

        currentlyAnimating = true;
        Gameover = true;
        Victory = victoryIn;
        bool isExpedition = SceneController.Instance.CurrentLocation.IsExpedition();
        // These flags tell the next scene which result animation to play: the starmap explosion
        // for normal victories, the expedition state animation for expedition victories.
        SceneController.Instance.MustPlayStarmapExplosion = Victory && !isExpedition;
        SceneController.Instance.MustAnimateExpeditionState = Victory && isExpedition;
        MessageSystem.Instance.Clear();

        //Play rest of animation in an async way
        StartCoroutine(EndGameInternal(Victory, reason));

        UnfreezeScene();
        FightUi.Instance.CloseRevivePanel();

        //Hover needs to be diabled because of possible DestroyAnimatin calls later
        SceneController.Instance.PlayerShip.DisableHover();
        SceneController.Instance.EnemyShip.DisableHover();

        foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
            // The player floaters are hidden without null checks here; OnDisable reactivates them
            // later.
            room.WorldFloaterBuild.SetActive(false);
            room.WorldFloaterFight.SetActive(false);
            if (room.TargetCrosshair != null && room.TargetCrosshair.activeSelf) {
                room.TargetCrosshair.SetActive(false);
            }
        }
        foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
            if (room.WorldFloaterBuild != null && room.WorldFloaterBuild.activeSelf) {
                room.WorldFloaterBuild.SetActive(false);
            }
            if (room.WorldFloaterFight != null && room.WorldFloaterFight.activeSelf) {
                room.WorldFloaterFight.SetActive(false);
            }
            if (room.TargetCrosshair != null && room.TargetCrosshair.activeSelf) {
                room.TargetCrosshair.SetActive(false);
            }
        }
        // Crew arrays are read without null checks; each member is disabled and its floater
        // hidden.
        CrewHero[] members = SceneController.Instance.PlayerShip.FightShip.Crew;
        for (int i = 0; i < members.Length; i++) {
            members[i].enabled = false;
            if (members[i].getWorldFloater() != null) {
                members[i].getWorldFloater().gameObject.SetActive(false);
            }
        }
        members = SceneController.Instance.EnemyShip.FightShip.Crew;
        for (int i = 0; i < members.Length; i++) {
            members[i].enabled = false;
            if (members[i].getWorldFloater() != null) {
                members[i].getWorldFloater().gameObject.SetActive(false);
            }
        }

        float driftAwayTime = 0.0f;

        if (Victory) {
            // The roof is set to fully transparent at once, then faded back in over 1.5 seconds.
            SceneController.Instance.PlayerShip.FadeRoofAlpha(0, 0f);
            SceneController.Instance.PlayerShip.FadeRoofAlpha(1f, 1.5f);

            // The enemy's exhaust and shield are hidden before it explodes, and the camera centres
            // on it.
            SceneController.Instance.EnemyShip.NormalExhaustContainer.gameObject.SetActive(false);
            if (SceneController.Instance.EnemyShip.FightShip.ActiveShield != null) {
                SceneController.Instance.EnemyShip.FightShip.ActiveShield.gameObject.SetActive(false);
            }
            CameraControl.Instance.CenterOnPos(SceneController.Instance.EnemyShip.transform.position, 1);

            SceneController.Instance.EnemyShip.FightShip.Explode();
            SceneController.Instance.EnemyShip.PlayDestroyAnimation();
            SceneController.Instance.PlayerShip.PlayWinAnimation();

            // The end panel is given 3.5s here and 4s on defeat.
            FightUi.Instance.ShowGameEndPanel(true, reason, 3.5f);
        } else {
            // The enemy ship drifts by (-20, 0, -20) over 3.2 seconds while the camera stays on
            // the player.
            driftAwayTime = 3.2f;
            SceneController.Instance.PlayerShip.FadeRoofAlpha(0, 0f);
            SceneController.Instance.PlayerShip.FadeRoofAlpha(1f, 1.5f);

            SceneController.Instance.EnemyShip.FadeRoofAlpha(0, 0f);
            SceneController.Instance.EnemyShip.FadeRoofAlpha(1f, 1.5f);

            CameraControl.Instance.CenterOnPos(SceneController.Instance.PlayerShip.transform.position, 1);
            LeanTween.move(SceneController.Instance.EnemyShip.gameObject, SceneController.Instance.EnemyShip.transform.position + new Vector3(-20, 0, -20), driftAwayTime);

            SceneController.Instance.PlayerShip.PlayDefeatAnimation();

            // Revive UI state is cleared so no offer or preparation timer remains over the defeat
            // panel.
            FightUi.Instance.reviveStartTime = 0;
            FightUi.Instance.preparationTimer.gameObject.SetActive(false);
            SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = false;
            FightUi.Instance.ShowGameEndPanel(false, reason, 4f);
        }
    }

    /// <summary>
    /// Server and analytics half of the ending. It stops the AI, hides the UI, checks for a battle
    /// id, computes stats, applies victory rewards locally, posts FinishBattleData, resyncs, reads
    /// the treasure box and logs analytics.
    /// </summary>
    private IEnumerator EndGameInternal(bool victory, EndGameReason reason) {
        AdWatchedToStartFightLoopServerRequest = false;
        SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = false;
        if (SceneController.Instance.PlayerShip.FightShip.ActiveShield != null) {
            SceneController.Instance.PlayerShip.FightShip.ActiveShield.gameObject.SetActive(false);
        }

        SceneController.Instance.StartCoroutine(FightUi.Instance.HideUi(true));

        // Send Battle Report
        if (SceneController.Instance.CurrentBattleId == null) {
            if (TutorialController.Instance == null) {
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Start_Fight"));
                SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
                SceneController.Instance.SwitchToStarmapScene();
                throw new TitanException("No battle ID found at the end of the fight", -1);
            } else {
                yield break;
            }
        }

        EncounterData encounter = SceneController.Instance.CurrentLocation.encounter;
        string locationId = SceneController.Instance.CurrentLocation.locationId;
        bool isExpedition = SceneController.Instance.CurrentLocation.IsExpedition();
        // Analysis
        long battleDurationMS = (long)(TitanTime.TitanNow() - fightStartedTime).TotalMilliseconds - PauseTimeMS;
        // This copy, with the alliance bonus applied, is used only for the analytics report; the
        // loot actually granted below comes from encounter.reward.
        Loot reward = new Loot(encounter.reward);
        if (reward.currency != null) {
            reward.currency = reward.currency.GetRewardsWithAllianceBonus();
        }
        int rankingPoints = encounter.rankingPointsReward;
        // Honor points are computed only for league members whose bridge meets the league's
        // required upgrade level; everyone else reports 0.
        int honorPoints = PlayerDataManager.Instance.League != null && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired ? PlayerDataManager.Instance.CalculateHonorPoints() : 0;
        // Average over the whole fight since StartFight; for example 3000 frames in 60 seconds
        // gives 50 FPS.
        float averageFPS = totalFramesDuringBattle / (Time.time - totalFramesDuringBattleStartTime);

        // Events    
        Dictionary<string, float> roomHPs = new Dictionary<string, float>();
        // Defaults to the normal finish URL; event, expedition and league locations each replace
        // it.
        string url = Properties.instance.urls.client.battle.finishBattle;
        if (locationId == StarmapManager.Instance.eventLocationID) {
            url = Properties.instance.urls.client.battle.finishEventBattle;

            // update map state with the defender's frame hp percentages, used for "medic" quest
            foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
                float roomHpPercent = 100f;
                if (room.data.destroyed) {
                    roomHpPercent = 0;
                } else {
                    // Health percent of a living room: 250 of 1000 HP gives 25, and a destroyed
                    // room reports 0. The value is also written into the room data.
                    roomHpPercent *= room.FightRoom.CurrentHp / room.FightRoom.MaxHp;
                }
                room.data.health = roomHpPercent;
                // Dictionary.Add throws on a repeated key, so each enemy room id must be unique.
                roomHPs.Add(room.data.roomId, roomHpPercent);
            }
        } else if (isExpedition) {
            url = Properties.instance.urls.client.expeditions.finishExpeditionBattle;
            url = string.Format(url, SceneController.Instance.CurrentExpeditionId);
        } else if (locationId == StarmapManager.Instance.leagueFakeLocationID) {
            url = Properties.instance.urls.client.league.finishBattleLeaguePlayer;
        }

        // Apply battle results
        if (victory) {
            // XP and loot are applied locally before the server answers, which is why a failed
            // request resyncs with the server before leaving.
            foreach (Hero hero in SceneController.Instance.PlayerShip.GetActiveHeroes()) {
                hero.GainXp(encounter.heroXp);
            }
            PlayerDataManager.Instance.WinLootLocal(encounter.reward,CurrencySource.BATTLE_REWARD);
        }

        // Send battle results to server
        var data = new FinishBattleData {
            battleId = SceneController.Instance.CurrentBattleId,
            victory = victory,
            battleLog = GameSettingsManager.Instance.GameSettings.fightSettings.sendCombatLog ? CombatLog.Instance.SerializeLog() : "{}",
            enemyRoomHealths = locationId == StarmapManager.Instance.eventLocationID ? roomHPs : null,
        };

        TitanWWW request = new TitanWWW(url, data);
        if (isExpedition) {
            // Raised only for expeditions and cleared as soon as the request completes, whatever
            // its result.
            WaitingForBattleFinishedRequest = true;
        }

        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
        WaitingForBattleFinishedRequest = false;
        // Map state is synced before the result is checked, so it runs on success and on failure.
        PlayerDataManager.Instance.SyncMapState();
        if (!request.answer.isSuccess) {

            // Apply battle results - for expedition, we don't care further as state on client has already been updated and there will be no attack direct after that
            yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            SceneController.Instance.SwitchToStarmapScene();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Send_Fight_Result_Fail"));
            throw new TitanException("Failed to finish fight", request.answer.statusCode);
        }

        // On success the resync starts without waiting, so the treasure box can be read straight
        // away.
        StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

        TreasureBoxMap treasureBoxMap = JsonConvert.DeserializeObject<TreasureBoxMap>(request.answer.text);
        // Null-conditional access leaves treasureBoxLoot null if the response deserializes to
        // null.
        treasureBoxLoot = treasureBoxMap?.treasureBox;

        // LOG!!!
        if (isExpedition) {
            // For expeditions the stage is reported 1-based and the expedition state's reward is
            // added to the analytics reward.
            var state = PlayerDataManager.Instance.GetExpeditionState(locationId);
            var expedtionStage = state.stage + 1; //Stage is 0-indexed | Analytics is 1-indexed
            reward.Add(state.reward);
            Analytics.EventExpeditionBattleStarted(expedtionStage);
            if (victory) {
                Analytics.ExpeditionStageWon();
            } else {
                Analytics.ExpeditionStageLost();
            }
        } else if (encounter.isHuman) {
            Analytics.BattlePlayerEnds();
            if (victory) {
                Analytics.BattlePlayerWon();
            } else {
                Analytics.BattlePlayerLost();
            }
        } else if (locationId == StarmapManager.Instance.eventLocationID) {
            Analytics.BattleEventEnds();
            if (victory) {
                Analytics.BattleEventWon();
            } else {
                Analytics.BattleEventLost();
            }
        } else {
            Analytics.BattleAiEnds();
            if (victory) {
                Analytics.BattleAiWon();
            } else {
                Analytics.BattleAiLost();
            }
        }

        Analytics.BattleEnds(SceneController.Instance.CurrentBattleId, battleDurationMS, PauseTimeMS, reason.ToString(), reward, rankingPoints, honorPoints,
            ReviveCounter, MegaBombCounter, ThermalBeamCounter, minFPSDuringBattle, averageFPS);
    }

    /// <summary>
    /// Groups the room under its type, creating the list on first use. The UI is notified only
    /// after the fight has started, and the enemy AI recomputes its room priorities on every call.
    /// </summary>
    public void RoomDestroyed(Room destroyedRoom) {
        if (!DestroyedRooms.ContainsKey(destroyedRoom.data.roomType)) {
            var list = new List<Room>();
            DestroyedRooms[destroyedRoom.data.roomType] = list;
        }
        DestroyedRooms[destroyedRoom.data.roomType].Add(destroyedRoom);

        if (FightStarted) {
            FightUi.Instance.RoomDestroyed(destroyedRoom);
        }

        SceneController.Instance.EnemyShip.FightShip.FightAi.CalculatePriorityRoomValues();
    }

    /** Starts the fight for the current location. Fight will start with defined prepartion time. */
    public void StartFight(string fightStartOriginIn) {
        // A running fight is not restarted. After a revive FightStartedAfterRevive is false, so
        // execution continues to the short restart path.
        if ((FightStarted && FightStartedAfterRevive)) { return; }
        //We turned off the hover in the battle preparation phase
        if (!SceneController.Instance.PlayerShip.HoverEnabled()) {
            SceneController.Instance.PlayerShip.EnableHover();
        }
        if (!SceneController.Instance.EnemyShip.HoverEnabled()) {
            SceneController.Instance.EnemyShip.EnableHover();
        }
        SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = true;
        UnfreezeScene();
        FightStartTime = Time.time;
        FightStarted = true;
        // Post-revive restart: AI, hover, unfreeze and timeout clock are restored, then it returns
        // before the AI level, music, counters and FPS stats are reset.
        if (!FightStartedAfterRevive) {
            FightStartedAfterRevive = true;
            return;
        }
        float aiDifficultyFactor =
            SceneController.Instance.EnemyShip.ShipController.ShipData.aiDifficultyFactor;
        // With no difficulty level in the ship data the AI defaults to EASY; the difficulty factor
        // is always passed.
        FightAi.AiDifficultyLevel level = SceneController.Instance.EnemyShip.ShipController.ShipData.aiDifficultyLevel.HasValue ?
            SceneController.Instance.EnemyShip.ShipController.ShipData.aiDifficultyLevel.Value : FightAi.AiDifficultyLevel.EASY;
        SceneController.Instance.EnemyShip.FightShip.FightAi.SetAiLevel(level, aiDifficultyFactor);

        // Nightmare difficulty computes room priorities at start, instead of waiting for the first
        // RoomDestroyed call.
        if (level == FightAi.AiDifficultyLevel.NIGHTMARE) {
            SceneController.Instance.EnemyShip.FightShip.FightAi.CalculatePriorityRoomValues();
        }

        FightStartOrigin = fightStartOriginIn;

        //Start Fight Music
        MusicManager.Instance.StartFight();

        ReviveCounter = 0;
        ThermalBeamCounter = 0;
        MegaBombCounter = 0;

        // Wall-clock start for the duration reported in EndGameInternal, with pause time cleared.
        fightStartedTime = TitanTime.TitanNow();
        PauseTimeMS = 0;

        framesDuringLastSecond = 0;
        framesDuringLastSecondStartTime = Time.time;

        //Fps stats only for shadow ships
        totalFramesDuringBattle = 0;
        totalFramesDuringBattleStartTime = Time.time;

        // Seeded so the first one-second FPS sample becomes the minimum.
        minFPSDuringBattle = float.MaxValue;
    }

    /// <summary>
    /// Restores the scene for non-fight use: camera on, motion effect and exhausts off, player
    /// floaters shown, enemy floaters hidden, pooled stay effects returned and roofs off. It is
    /// skipped while the application is quitting or reloading.
    /// </summary>
    internal void OnDisable() {
        if (SceneController.ApplicationQuittingOrReloading) { return; }

        //Just to make sure, if the fight was started during the tutorial
        CameraControl.Instance.enabled = true;

        if (CameraControl.Instance.MotionEffect != null) {
            CameraControl.Instance.MotionEffect.gameObject.SetActive(false);
        }

        SceneController.Instance.PlayerShip.NormalExhaustContainer.gameObject.SetActive(false);
        SceneController.Instance.EnemyShip.NormalExhaustContainer.gameObject.SetActive(false);

        foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
            // reactivate the floaters we deactivated during the fight
            room.WorldFloaterBuild.SetActive(true);
            room.WorldFloaterFight.SetActive(true);
        }
        foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
            //can be null if events get disabled during fight
            if (room.WorldFloaterBuild != null && room.WorldFloaterBuild.activeSelf) {
                room.WorldFloaterBuild.SetActive(false);
            }
            if (room.WorldFloaterFight != null && room.WorldFloaterFight.activeSelf) {
                room.WorldFloaterFight.SetActive(false);
            }
        }
        StayEffect[] stayEffects = FindObjectsOfType<StayEffect>();
        foreach (StayEffect se in stayEffects) {
            ObjectPoolManager.Instance.Reset(se.gameObject);
        }

        // Both roofs are turned off when the fight scene is disabled.
        SceneController.Instance.PlayerShip.SetRoofEnabled(false);
        SceneController.Instance.EnemyShip.SetRoofEnabled(false);
        alreadyRevivedThisFight = false;
    }

    /// <summary>
    /// Sets up the intro start: the player ship is shown, moved 70 units left, its roof made fully
    /// opaque at once, and the camera disabled so the intro tween controls it.
    /// </summary>
    private void ResetShipAnimations() {
        SceneController.Instance.PlayerShip.gameObject.SetActive(true);
        //Make Player Ship Offscreen (previousy step out of camera animation)
        SceneController.Instance.PlayerShip.transform.position = new Vector3(SceneController.Instance.PlayerShip.transform.position.x - 70f, SceneController.Instance.PlayerShip.transform.position.y, SceneController.Instance.PlayerShip.transform.position.z);

        //Roof in initial state
        SceneController.Instance.PlayerShip.FadeRoofAlpha(1, 0);

        // deactivate camera motion for intro animation
        CameraControl.Instance.enabled = false;
    }
    /// <summary>
    /// Stores the time limit, then pays the entry cost locally and starts the server flow. If the
    /// player cannot pay, the energy refill window opens and its callback continues or returns to
    /// hero selection.
    /// </summary>
    public void PayFightAndStartOnServer(float maxBattleTime, bool WatchedAdTostart=false) {
        this.maxBattleTime = maxBattleTime;

        CurrencyBag bag = SceneController.Instance.getCurrentAttackCost();

        CurrencySink sink = CurrencySink.BATTLE_ENTRY;
        // Expedition entries are charged under their own currency sink.
        if (SceneController.Instance.CurrentLocation.IsExpedition()) {
            sink = CurrencySink.BATTLE_ENTRY_EXPEDITION;
        }
            
        //We early finish here if we can pay locally, because if not we should not show the HeroSelection Buttons
        if (PlayerDataManager.Instance.CanPay(bag)) {
            PlayerDataManager.Instance.PayLocal(bag, sink);
            SceneController.Instance.StartCoroutine(StartFightOnServerInternal(false, WatchedAdTostart));
        } else {
            Analytics.NotEnoughEnergyToStartFight();
            RefillEnergyWindow.Instance.Show(EnergyRefillCallback);
        }
    }

    /// <summary>
    /// After a refill the cost is read again and paid, and gemsUsed picks the premium start URL. If
    /// no refill happened, the attack button is unlocked and hero selection is shown again.
    /// </summary>
    private void EnergyRefillCallback(bool energyRefilled, bool gemsUsed) {
        if (energyRefilled) {
            CurrencyBag bag = SceneController.Instance.getCurrentAttackCost();
            PlayerDataManager.Instance.PayLocal(bag, CurrencySink.BATTLE_ENTRY);
            SceneController.Instance.StartCoroutine(Instance.StartFightOnServerInternal(gemsUsed, false));
        } else {
            FightHeroSelectionUI.Instance.AttackButtonAlreadyClicked = false;
            FightHeroSelectionUI.Instance.gameObject.SetActive(true);
        }
    }
    /// <summary>
    /// Prepares both ships and the UI, runs hero selection's exit animation, starts the intro, then
    /// asks the server to start the battle. The returned id becomes CurrentBattleId, which revive
    /// and the end report both depend on.
    /// </summary>
    private IEnumerator StartFightOnServerInternal(bool usePremium, bool watchedAdToStart) {
        // Initialise stats
        AdWatchedToStartFightLoopServerRequest = watchedAdToStart;
        foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
            room.FightRoom.Init();
        }
        foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
            room.FightRoom.Init();
        }
        // The player ship is fully initialised while the enemy ship only gets its charge time set;
        // canon effects are set up on both for the current heroes.
        SceneController.Instance.PlayerShip.FightShip.Init();
        SceneController.Instance.EnemyShip.FightShip.SetChargeTime();
        foreach (KeyValuePair<RoomType, CanonController> cc in SceneController.Instance.EnemyShip.FightShip.Canons) {
            cc.Value.InitialiseEffectsForCurrentHeroes();
        }
        foreach (KeyValuePair<RoomType, CanonController> cc in SceneController.Instance.PlayerShip.FightShip.Canons) {
            cc.Value.InitialiseEffectsForCurrentHeroes();
        }

        // Build UI
        FightUi.Instance.OnDisable();
        SceneController.Instance.StartCoroutine(FightUi.Instance.ShowUi(false));
        FightUi.Instance.BuildFightUi();
        SceneController.Instance.StartCoroutine(FightUi.Instance.HideUi(false));
        ResetShipAnimations();

        //All Stats initialized so now battle start is legal
        HeroSelectionFinished = true;
        // Time.time minus float.MaxValue is negative, so the preparation check in Update cannot
        // pass while the exit animation plays.
        PreparationStartTime = float.MaxValue;//So the Battle Start is not triggered if the player is very pokey with the buttons
        FightHeroSelectionUI.Instance.gameObject.SetActive(true);

        yield return FightHeroSelectionUI.Instance.PlayExitAnimation();

        // Start game
        Gameover = false;
        // Cleared so revive and end-of-fight code wait for, or refuse, a missing id until this
        // request answers.
        SceneController.Instance.CurrentBattleId = null;
        CommonUi.Instance.CloseAllOverlays();
        // The preparation window starts after the intro and UI animation; with IntroDuration 2 and
        // a 0.5s UI animation, it starts 2.5 seconds from now.
        PreparationStartTime = Time.time + IntroDuration + FightUi.Instance.GetUiAnimationTime();
        SceneController.Instance.EnemyShip.DisableHover(true);
        StartCoroutine(AnimateFightIntro());

        string url;
        // URL choice follows location type in this order: event, expedition, league, then normal.
        // Each has a premium variant used when gems paid for the entry.
        if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID) {
            url = usePremium ?
                Properties.instance.urls.client.battle.startEventBattleRestWithPremium :
                Properties.instance.urls.client.battle.startEventBattle;
        } else if (SceneController.Instance.CurrentLocation.IsExpedition()) {
            url = usePremium ?
                Properties.instance.urls.client.expeditions.startExpeditionBattleRestWithPremium :
                Properties.instance.urls.client.expeditions.startExpeditionBattle;
            url = string.Format(url, SceneController.Instance.CurrentExpeditionId);
        }else if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.leagueFakeLocationID) {
            // League URLs are formatted with the encounter's ship id, normal ones with the
            // location id.
            url = string.Format(usePremium ?
                    Properties.instance.urls.client.league.startBattleLeaguePlayerRestWithPremium :
                    Properties.instance.urls.client.league.startBattleLeaguePlayer,
                SceneController.Instance.CurrentLocation.encounter.shipId);

        } else {
            url = string.Format(usePremium ?
                    Properties.instance.urls.client.battle.startBattleRestWithPremium :
                    Properties.instance.urls.client.battle.startBattle,
                SceneController.Instance.CurrentLocation.locationId);
        }

        TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        // A failed start without an ad watched resyncs with the server, returns to the starmap and
        // throws.
        if (!request.answer.isSuccess && !AdWatchedToStartFightLoopServerRequest) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Start_Fight"));
            PlayerDataManager.Instance.SyncMapState();
            yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            SceneController.Instance.SwitchToStarmapScene();
            throw new TitanException("Failed to start fight", request.answer.statusCode);
        } else if (!request.answer.isSuccess && AdWatchedToStartFightLoopServerRequest) {
            // With an ad watched, the same request object is waited on again every five seconds.
            // The loop ends on success, when the flag is cleared, or when the scene is no longer
            // the fight scene.
            while (!request.answer.isSuccess && AdWatchedToStartFightLoopServerRequest) {
                yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
                yield return new WaitForSeconds(5f);//Wait 5s before next Request
                if (SceneController.Instance.CurrentScene != Scene.FIGHT) {
                    yield break;
                }
            }
        }

        //Request is now success
        ReceivedBattleData battleData = JsonConvert.DeserializeObject<ReceivedBattleData>(request.answer.text);

        SceneController.Instance.CurrentBattleId = battleData.battleId;

        //Update Battle Reward with the server authoritative value
        if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID) {
            // Only event battles take their reward from the server response, replacing the local
            // encounter reward.
            SceneController.Instance.CurrentLocation.encounter.reward = battleData.rewards;
        }

        // Custom starting analytics. All other battle types are logged on win/lose.
        string battleMode = "Starmap";
        bool pvp = false;
        string expId = null;
        int expStage = 0;
        int expTier = 0;
        CurrencyBag attackCost = SceneController.Instance.getCurrentAttackCost();
        // The start event is logged by location type; expeditions add their id, 1-based stage and
        // tier, and are counted as PvP like human encounters.
        if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID) {
            Analytics.BattleEventStarts();
            battleMode = "Event";
        } else if (SceneController.Instance.CurrentLocation.IsExpedition()) {
            Analytics.BattleExpeditionStarts();
            battleMode = "Expedition";
            expId = SceneController.Instance.CurrentExpeditionId;
            var state = PlayerDataManager.Instance.ExpeditionState[expId];
            expStage = state.stage + 1; //Stage is 0-indexed | Analytics is 1-indexed
            expTier = state.tier;
            pvp = true;
        } else if (SceneController.Instance.CurrentLocation.encounter.isHuman) {
            Analytics.BattlePlayerStarts();
            pvp = true;
        } else {
            Analytics.BattleAiStarts();
        }

        // League is checked separately, so it overrides the battle mode set above and reports the
        // league level as the tier.
        if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.leagueFakeLocationID) {
            battleMode = "League";
            expTier = PlayerDataManager.Instance.League.level;
        }

        // The attack cost is read again here and only its uranium amount is reported.
        Analytics.EventBattleStart(SceneController.Instance.CurrentLocation.encounter.level, SceneController.Instance.CurrentLocation.encounter.ranking, PlayerDataManager.Instance.Score,
            battleMode, SceneController.Instance.CurrentBattleId, pvp, SceneController.Instance.EnemyShip.ShipController.ShipId, attackCost.uranium, expId, expStage, expTier);
    }
}
