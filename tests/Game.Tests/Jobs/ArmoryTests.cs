/*
 * Drives the armory and tech lab through the loaded game's UI. One helper adds a finished room to
 * the player's ship; another selects a new armory and picks HULLBREAKER in its research window.
 * The tests then start research, pay with coins or gems, move server time on or cancel, and check
 * balances, research state and the request log. OpenArmory stores the request count in a static
 * field that both tests read afterwards, so it must run first in each test.
 */
using System.Linq;
using System;
using Xunit;

public class ArmoryTests
{
    /// <summary>
    /// The request count right after loading; tests skip that many entries so requests from the
    /// load or from earlier tests never match.
    /// </summary>
    private static int sentBefore;

    // A built room of that type on the loaded ship, as the ship's data would bring it.
    private static Room AddRoom(RoomType type)
    {
        Ship ship = SceneController.Instance.PlayerShip;
        RoomData data = ship.ShipController.NewRoomData(type);
        // Level 1 and finished, so the ship treats the room as built rather than under
        // construction.
        data.upgradeLevel = 1;
        data.buildFinished = true;
        Room room = ship.BuildNewRoom(data);
        // The test fails here if the room cannot be fitted into the ship.
        Assert.True(ship.FitRoomInShip(room, false));
        room.BuildRoom.enabled = true;
        return room;
    }

    // The loaded ship with a built armory, selected, its research window open on HULLBREAKER.
    private static ArmoryWindow OpenArmory()
    {
        World.Reset();
        LoadedGame.Load();
        sentBefore = World.Server.Requests.Count;
        BuildUi.Instance.WorldInput.SetSelected(AddRoom(RoomType.ARMORY).BuildRoom, true);

        EditRoomPanel.Instance.ArmoryClicked();
        ArmoryWindow window = EditRoomPanel.Instance.ArmoryWindowInstance;
        // The grid's children follow the ArmoryResearchType order, so the enum value indexes the
        // HULLBREAKER button; null is passed as the pointer data.
        window.transform.Find("Window/ResearchGrid/Grid").GetChild((int)ArmoryResearchType.HULLBREAKER).GetComponent<TitanButton>().OnPointerClick(null);
        return window;
    }

    [Fact]
    public void ArmoryStartsAResearchThatFinishesInTimeAndTheTechLabBuildsAModule()
    {
        ArmoryWindow window = OpenArmory();
        int coins = PlayerDataManager.Instance.Coins;
        window.StartResearchNormalClicked();

        // Starting research takes 200 coins locally, before the server request is checked.
        Assert.Equal(coins - 200, PlayerDataManager.Instance.Coins);
        Assert.Equal(ArmoryResearchType.HULLBREAKER, PlayerDataManager.Instance.CurrentResearchType);
        World.RunUntil(() => World.Server.Requests.Skip(sentBefore).Contains("GET /client/research/startResearch?research=hullbreaker"));
        // Server time moves 121 seconds ahead and two one-second frames run, so the research has
        // ended: it is cleared and HULLBREAKER reaches level 1.
        TitanTime.SetServerTime(DateTime.UtcNow.AddSeconds(121));
        World.Frames(2, 1f);
        Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
        Assert.Equal(1, SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HULLBREAKER]);

        // The tech lab's first button builds a level 1 module, paid like a room.
        BuildUi.Instance.WorldInput.SetSelected(AddRoom(RoomType.TECH_LAB).BuildRoom, true);
        EditRoomPanel.Instance.TechLabClicked();
        EditRoomPanel.Instance.TechLabWindowInstance.transform.Find("Window/MainContainer/GridContainer/Grid").GetChild(0).GetComponent<TitanButton>().OnPointerClick(null);
        BuildUi.Instance.WorldInput.confirmReceiver.BuildConfirmed();
        RoomData module = BuildUi.Instance.WorldInput.Selected.Room.data;
        // The module starts at level 0 and unfinished, and it costs another 100 coins, so the
        // balance ends 300 below its starting value.
        Assert.Equal((RoomType.MODULE_DAMAGE_AMPLIFIER, 0, false, coins - 300), (module.roomType, module.upgradeLevel, module.buildFinished, PlayerDataManager.Instance.Coins));
        // Waits until the module gets a room id, which it lacks right after the build is
        // confirmed.
        World.RunUntil(() => module.roomId != null);
    }

    // Short of coins, gems pay the rest; cancelling the research gives back what was paid.
    [Theory]
    [InlineData(5000, "startResearch")]
    [InlineData(150, "startResearchRestWithPremium")]
    public void CancellingAResearchRefundsWhatWasPaid(int coins, string request)
    {
        ArmoryWindow window = OpenArmory();
        PlayerDataManager player = PlayerDataManager.Instance;
        player.CurrencyBag.coins = coins;
        // A copy of the balances taken before paying, compared after the cancel.
        CurrencyBag before = new CurrencyBag(player.CurrencyBag);

        window.StartResearchNormalClicked();
        // Below the 200-coin price the premium panel appears. Paying there spends all the coins
        // and covers the rest in gems, so 150 coins end at 0, and the server is sent
        // startResearchRestWithPremium.
        if (coins < 200) ConfirmPremiumPanel.Instance.PayPremiumClicked();
        Assert.Equal(Math.Max(coins - 200, 0), player.Coins);
        World.RunUntil(() => World.Server.Requests.Skip(sentBefore).Contains("GET /client/research/" + request + "?research=hullbreaker"));
        // The cancel must restore both coins and gems to the copy taken before paying.
        EditRoomPanel.Instance.CancelClicked();

        Assert.Null(player.CurrentResearchType);
        Assert.Equal((before.coins, before.gems), (player.Coins, player.Premium));
    }
}
