using System.Linq;
using Xunit;
using static LoadedGame;

public class FightTests
{
    internal static void LoadGame()
    {
        World.Reset();
        Load();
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
        // A live build's fight UI keeps its debug win button hidden.
        Assert.False(FightUi.Instance.transform.Find("DebugWinButton").gameObject.activeSelf);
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
