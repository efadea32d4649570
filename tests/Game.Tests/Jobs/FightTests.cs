using System.Linq;
using UnityEngine;
using Xunit;
using static LoadedGame;

public class FightTests
{
    // The fight scene and what the editor put on the ships, the fight UI and the prefabs a fight
    // uses, beyond LoadedGame's layouts; the weapon art on the hull (a laser mount on the centre
    // line), the destroyed rooms' models and the effects the laser and the turret load by path.
    static FightTests()
    {
        Extend("fight", "Controller:FightController");
        Extend("Common", "PlayerShip:Animator EnemyShip:Animator,FightAi EnemyShip/FightAi.enabled=false UiCanvas/OverlayFadeOut:CanvasGroup UiCanvas/rewardSource=UiCanvas");
        Extend("FightUi", ".:CanvasGroup FightWorldInput:FightWorldInput RetreatButton:Image RetreatButton/targetGraphic=RetreatButton");
        Extend("FightHeroSelectionUI", ".:ScoutWorldInput");
        Extend("EndgamePanel", ".:AudioSource endGameSource=. Animation.clip=Victory VictoryHeader:Animation");
        Extend("Room", "FightRoom.bridgeDestrutionEffect=@Explosion FightRoom.roomDestrutionEffect=@Explosion");
        Extend("RevivePanel", "Cost:TMP costLabel=Cost");
        Extend("VideoAdPanel", ".:VideoAdPanel Container/Text:TMP Container/Button:TitanButton Container/Button/CostLabel:TMP");
        Extend("Explosion", ".:ParticleSystem,MeshRenderer");
        Extend("BasicShield", ".:Shield,MeshRenderer,AudioSource");
        Extend("StatsBubble", "UpgradeValues Text:TMP");
        Extend("CombatSlot", ".:TitanButton Visual:Image CostIcon:Image CostText:TMP Requirement:TMP");
        Extend("AbilityButton", ".:Image AbilityIcon:Image Elite:Image AbilityIconCharging:Image AbilityButtonCharging:Image Charge:TMP DisabledEffect WalkingEffect DestroyedEffect HealthBar/Slider:Slider");
        Extend("PremiumAbilityButton", ".:Image AbilityIcon:Image CostPanel/CostLabel:TMP ChargePanel/ChargeLabel:TMP AbilityIconDisabled:Image AbilityButtonDisabled:Image");
        World.Child<Transform>(Resources.Load<GameObject>("Ships/Prefabs/PrefabGunship"), "WeaponsC/Laser_1");
        for (int doors = 2; doors <= 3; doors++)
        {
            for (int door = 1; door <= 2; door++) Build(Resources.Load<GameObject>(string.Format("Rooms/Prefabs/Destroyed_{0}x{0}/Destroyed_{0}x{0}_lvl01_d0{1}_A", doors, door)), "Model");
        }
        foreach (string effect in new[] { "Laser/", "Turret/" })
        {
            foreach (string part in new[] { "Flash", "Ready", "Impact" }) Resources.Load<GameObject>("Effects/Prefabs/" + effect + part).AddComponent<ParticleSystem>();
            Resources.Load<GameObject>("Effects/Prefabs/" + effect + "Impact").AddComponent<Impact>();
            Resources.Load<GameObject>("Effects/Prefabs/" + effect + "Projectile").AddComponent<Projectile>().speed = 50;
        }
    }

    /// <summary>The game loaded, with the Inspector's battle length and fight backgrounds.</summary>
    internal static void LoadGame()
    {
        World.Reset();
        Load();
        Properties.instance.maxGameLength = 180;
        CameraControl.Instance.fightBackgrounds = new[] { new GameObject("Nebula") };
    }

    /// <summary>A fight at the star map's first location, started as its attack floater does; returns once hero selection shows.</summary>
    internal static void EnterFight()
    {
        SceneController.Instance.CurrentLocation = PlayerDataManager.Instance.MapState.discoveredRegions["region-home"][0];
        SceneController.Instance.StartFightWithStatusChecks();
        World.RunUntil(() => FightHeroSelectionUI.Instance != null && FightHeroSelectionUI.Instance.gameObject.activeInHierarchy);
    }

    /// <summary>A fight at the first location, paid and started on the server.</summary>
    static void StartBattle()
    {
        LoadGame();
        EnterFight();
        FightHeroSelectionUI.Instance.AttackClicked();
        World.RunUntil(() => FightController.Instance.FightStarted && SceneController.Instance.CurrentBattleId != null);
    }

    static FightRoom RoomOf(Ship ship, RoomType type)
    {
        return ship.Rooms.First(r => r.data.roomType == type).FightRoom;
    }

    [Fact]
    public void AShotDamagesTheEnemyRoomAndTheFightIsWonWhenItsBridgeFalls()
    {
        StartBattle();
        Ship enemy = SceneController.Instance.EnemyShip;
        Assert.Equal(new[] { "e-1", "e-2" }, enemy.Rooms.Select(r => r.data.roomId));
        Assert.Equal("battle-1", SceneController.Instance.CurrentBattleId);
        Assert.Equal(292, PlayerDataManager.Instance.CurrencyBag.uranium);

        // The laser's projectile flies to the enemy laser room; a quarter of the damage reaches the bridge.
        FightRoom laser = RoomOf(SceneController.Instance.PlayerShip, RoomType.LASER), target = RoomOf(enemy, RoomType.LASER), bridge = enemy.Bridge.FightRoom;
        laser.FullCharge();
        laser.Shoot(target.Room.Center);
        World.RunUntil(() => target.CurrentHp < target.MaxHp);
        Assert.Equal(target.MaxHp - target.CurrentHp, 4 * (bridge.MaxHp - bridge.CurrentHp), 3);

        bridge.Damage(bridge.MaxHp, true);
        World.RunUntil(() => FightUi.Instance.endGamePanel.goToStarmapButton.gameObject.activeInHierarchy);
        Assert.True(FightController.Instance.Victory);
        Assert.Contains("POST /client/battle/finishBattle", World.Server.Requests);
        Assert.Equal(5, FightController.Instance.treasureBoxLoot.currency.gems);
        Assert.Equal(620, SceneController.Instance.PlayerShip.GetActiveHeroes().First(h => h.GetHeroId() == "hero-1").data.xp);
    }

    [Fact]
    public void AFallenBridgeOffersARevivePaidInGemsThatHealsEveryRoomByHalfAndCostsDoubleTheNextTime()
    {
        // Far along in game time, where the slow motion before the panel still moves the clock.
        World.Frames(1, 1000);
        StartBattle();
        Ship player = SceneController.Instance.PlayerShip;
        FightRoom bridge = player.Bridge.FightRoom, laser = RoomOf(player, RoomType.LASER);
        RevivePanel panel = FightUi.Instance.revivePanel;
        laser.Damage(laser.MaxHp - 10, false);
        bridge.Damage(bridge.MaxHp, false);
        World.RunUntil(() => panel.gameObject.activeInHierarchy);
        // The bridge's level (2) picks the base cost, 40 gems; each revive doubles it.
        Assert.Equal("40", panel.costLabel.text);

        panel.ReviveClicked();
        UnityEngine.Object.FindObjectOfType<ConfirmPremiumPanel>().PayPremiumClicked();
        World.RunUntil(() => World.Server.Requests.Contains("POST /client/battle/reviveBattle"));
        Assert.Equal(460, PlayerDataManager.Instance.CurrencyBag.gems);
        // A destroyed room comes back with 1 hp; every room heals half its max hp.
        Assert.Equal(new[] { 1 + bridge.MaxHp / 2, 10 + laser.MaxHp / 2 }, new[] { bridge.CurrentHp, laser.CurrentHp });

        World.RunUntil(() => FightController.Instance.FightStartedAfterRevive);
        bridge.Damage(bridge.MaxHp, false);
        World.RunUntil(() => panel.gameObject.activeInHierarchy);
        Assert.Equal("80", panel.costLabel.text);
    }
}
