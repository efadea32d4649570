using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class BuildingTests
{
    private static int sentBefore;

    private Room Build(RoomType type)
    {
        BuildUi.Instance.BuildMenuButtonClicked();
        BuildMenu.Instance.GetComponentsInChildren<TitanButton>().First(b => b.name == "Build " + type + " Button").OnPointerClick(null);
        BuildUi.Instance.WorldInput.confirmReceiver.BuildConfirmed();
        return BuildUi.Instance.WorldInput.Selected.Room;
    }

    private PlayerDataManager Load()
    {
        World.Reset();
        LoadedGame.Load();
        sentBefore = World.Server.Requests.Count;
        return PlayerDataManager.Instance;
    }

    [Fact]
    public void BuildMenuBuildsARoomThatFinishesWhenItsTimeHasPassed()
    {
        PlayerDataManager player = Load();
        Ship ship = SceneController.Instance.PlayerShip;
        int xp = player.Xp, coins = player.Coins, titanium = player.Titanium;

        Room room = Build(RoomType.TECH_LAB);
        Assert.Equal(new[] { coins - 100, titanium - 50 }, new[] { player.Coins, player.Titanium });
        World.RunUntil(() => room.data.roomId != null);
        Assert.StartsWith("room-", room.data.roomId);
        Assert.DoesNotContain(ship.Rooms, other => other != room && other.data.roomId == room.data.roomId);
        Assert.Equal((RoomType.TECH_LAB, 0, false), (room.data.roomType, room.data.upgradeLevel, room.data.buildFinished));

        TitanTime.SetServerTime(DateTime.UtcNow.AddSeconds(61));
        World.Frames(2, 1f);
        Assert.Equal((1, true, xp + 10), (room.data.upgradeLevel, room.data.buildFinished, player.Xp));

        EditRoomPanel.Instance.UpgradeClicked();
        UnityEngine.Object.FindObjectOfType<RoomInfoPanel>().UpgradeNormalClicked();
        Assert.Equal((coins - 500, titanium - 150, false), (player.Coins, player.Titanium, room.data.buildFinished));
        World.RunUntil(() => World.Server.Requests.Skip(sentBefore).Contains("GET /client/rooms/upgradeRoom?roomId=" + room.data.roomId));
    }

    // Short of coins, the build pays the rest in gems; cancelling gives back what was paid.
    [Theory]
    [InlineData(5000)]
    [InlineData(40)]
    public void CancellingABuildRefundsWhatWasPaid(int coins)
    {
        PlayerDataManager player = Load();
        player.CurrencyBag.coins = coins;
        player.CurrencyBag.titanium = 1000;
        CurrencyBag before = new CurrencyBag(player.CurrencyBag);

        Room room = Build(RoomType.TECH_LAB);
        if (coins < 100) ConfirmPremiumPanel.Instance.PayPremiumClicked();
        Assert.Equal(Math.Max(coins - 100, 0), player.Coins);
        World.RunUntil(() => room.data.roomId != null);
        EditRoomPanel.Instance.CancelClicked();

        Assert.Equal(new[] { before.coins, before.titanium, before.gems }, new[] { player.Coins, player.Titanium, player.Premium });
        Assert.DoesNotContain(room.data, SceneController.Instance.PlayerShip.ShipController.RoomDatas);
    }

    // Each new room gets an id of its own: cancelling the first of two builds (the second paid partly
    // in gems) gives back what the first cost, and the second, once built, passes the server's check.
    [Fact]
    public void CancellingTheFirstOfTwoNewRoomsRefundsItsCostAndKeepsTheSecond()
    {
        PlayerDataManager player = Load();
        player.CurrencyBag.coins = 140;
        Room first = Build(RoomType.ARMORY);
        World.RunUntil(() => first.data.roomId != null);
        Room second = Build(RoomType.RADAR);
        ConfirmPremiumPanel.Instance.PayPremiumClicked();
        World.RunUntil(() => second.data.roomId != null);
        CurrencyBag paid = new CurrencyBag(player.CurrencyBag);

        BuildUi.Instance.WorldInput.SetSelected(first.BuildRoom, true);
        EditRoomPanel.Instance.CancelClicked();
        Assert.Equal(new[] { paid.coins + 100, paid.titanium + 50, paid.gems }, new[] { player.Coins, player.Titanium, player.Premium });

        RoomData built = second.data;
        TitanTime.SetServerTime(DateTime.UtcNow.AddSeconds(61));
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/rooms/getRoom?roomId=" + built.roomId) && !second.requestPending);
        World.Frames(2);
        Assert.True(built.buildFinished);
        Assert.Contains(built, SceneController.Instance.PlayerShip.ShipController.RoomDatas);
    }

    // A full reactor's uranium goes to the player, as the server counts it.
    [Fact]
    public void CollectingAReactorAddsItsUranium()
    {
        PlayerDataManager player = Load();
        Room reactor = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.URANIUM_REACTOR);
        int uranium = player.Uranium;
        TitanTime.SetServerTime(DateTime.UtcNow.AddDays(50));
        World.Frames(2, 1f);

        Assert.True(reactor.WorldFloaterBuild.GetComponentInChildren<ResourceFloater>().Clicked());
        World.RunUntil(() => !reactor.requestPending);
        Assert.Equal((uranium + 1000, 0f), (player.Uranium, reactor.data.resources));
    }

    // The home scene's titanium cargo shows what the starmap brought in, and a tap collects it.
    [Fact]
    public void TappingTheTitaniumCargoCollectsItsTitanium()
    {
        PlayerDataManager player = Load();
        int titanium = player.Titanium;
        World.Frames(2, 1f);

        CargoFloater floater = UnityEngine.Object.FindObjectsOfType<CargoFloater>().Single(f => f.name == "TitaniumFloater");
        Assert.True(floater.Clicked());
        Assert.Equal(titanium + 800, player.Titanium);
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/collectCargo?resource=titanium"));
    }

    // Under the threshold the finish is free: from the finish button, and when a build waits
    // for a builder (both of the player's are busy) and the cheapest running build finishes first.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FinishingUnderTheFreeThresholdCostsNoGems(bool buildersBusy)
    {
        PlayerDataManager player = Load();
        int gems = player.Premium;
        Room room = Build(RoomType.TECH_LAB);
        World.RunUntil(() => room.data.roomId != null);
        if (buildersBusy)
        {
            Build(RoomType.VAULT);
            Assert.False(Build(RoomType.LASER).data.buildFinished);
        }
        else EditRoomPanel.Instance.FinishClicked();
        Assert.Equal((1, true, gems), (room.data.upgradeLevel, room.data.buildFinished, player.Premium));
    }

    // Level 3 brings the next hull: its floor plan has the first one's size, so the corridors are laid
    // again on the same grid, and the server's copy of the bridge agrees with the client's.
    [Fact]
    public void BridgeUpgradeFinishingBringsTheNextHull()
    {
        Load();
        Ship ship = SceneController.Instance.PlayerShip;
        RoomData bridge = ship.Bridge.data;
        BuildUi.Instance.WorldInput.SetSelected(ship.Bridge.BuildRoom, true);
        EditRoomPanel.Instance.UpgradeClicked();
        UnityEngine.Object.FindObjectOfType<RoomInfoPanel>().UpgradeNormalClicked();
        World.RunUntil(() => !ship.Bridge.requestPending);

        bool answered = false;
        Application.logMessageReceived += (text, stack, type) => answered |= text.Contains("getRoom?roomId=room-1 status 200");
        TitanTime.SetServerTime(DateTime.UtcNow.AddDays(1));
        World.RunUntil(() => answered);
        World.Frames(2);
        Assert.Equal((ShipType.DESTROYER, "PrefabDestroyer", 3), (ship.ShipController.ShipType, ship.currentShipPrefab.name, bridge.upgradeLevel));
        Assert.Same(bridge, ship.Bridge.data);
    }
}
