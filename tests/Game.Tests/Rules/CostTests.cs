/*
 * Checks the currency and payment rules on small hand-built bags and on the Settings JSON: bag
 * arithmetic and comparison, module part fusing, gem prices, paying missing resources with gems,
 * storage caps, the alliance bonus and the attack cost. Tests that use Rig.Player get a player
 * built from Settings and their own player JSON, scoped to a using block. The others reset the
 * World and load the full game.
 */
using UnityEngine;
using Xunit;

/// <summary>Costs and payments: CurrencyBag, PlayerDataManager's payment rules, the attack cost.</summary>
public class CostTests
{
    /// <summary>
    /// Shared with EventTests. The expeditions "exp" and "ev" sit on the locations "loc-exp" and
    /// "loc-ev"; the second has only an event battle cost factor.
    /// </summary>
    public const string Settings = """
        {"premiumFactor":1,"uraniumToGemsFactor":1,"freeConstructionFinishThreshold":300,"chronosphereGemPrice":7,
         "playerProgression":[{"requiredXpAbs":0,"battleCost":5},{"requiredXpAbs":100,"battleCost":7}],
         "moduleSettings":{"modulePartGemCosts":[1,2,3],"stardustGemPrice":5},
         "allianceSettings":{"resourceBonuses":[{"rankingPointsRequirement":100,"resourceBonus":0.1}]},
         "expeditions":{"exp":{"locationId":"loc-exp","battleCost":4},"ev":{"locationId":"loc-ev","eventExpeditionSettings":{"battleCostFactor":1.5}}}}
        """;

    [Fact]
    public void AddAndRemoveGoFieldByFieldWithoutFloorAndOnlyPositiveFieldsCount()
    {
        CurrencyBag bag = new CurrencyBag { coins = 5, gems = 2 };
        CurrencyBag other = new CurrencyBag { coins = 7, chronoSphere = 1 };
        // Adding keeps each field apart: coins 5 + 7 = 12, gems stay 2, chronoSphere 0 + 1 = 1.
        bag.Add(other);
        Assert.Equal(new[] { 12, 2, 1 }, new[] { bag.coins, bag.gems, bag.chronoSphere });
        bag.Remove(other);
        // Removing twice goes below zero (coins 12 - 14 = -2, chronoSphere -1). With only gems
        // left positive, the content count is 1.
        bag.Remove(other);
        Assert.Equal(new[] { -2, 2, -1 }, new[] { bag.coins, bag.gems, bag.chronoSphere });
        Assert.Equal(1, bag.GetContentCount());
    }

    /// <summary>
    /// The second case fails on coins (9 &lt; 10) even though its gems exceed the cost. The third
    /// fails on gems (0 &lt; 1).
    /// </summary>
    [Theory]
    [InlineData(10, 0, 10, 0, true)]
    [InlineData(9, 5, 10, 0, false)]
    [InlineData(10, 0, 0, 1, false)]
    public void IsHigherNeedsEveryFieldAtLeastTheOther(int coins, int gems, int costCoins, int costGems, bool higher)
    {
        Assert.Equal(higher, new CurrencyBag { coins = coins, gems = gems }.IsHigher(new CurrencyBag { coins = costCoins, gems = costGems }));
    }

    /// <summary>
    /// Seven parts of one level count as one of the next. 13 level-1 gears fuse to one level-2
    /// gear, which with the one held gives 2. 49 level-1 gears make 7 level-2 gears and then 1
    /// level-3 gear. GetPartCount throws for level 4.
    /// </summary>
    [Theory]
    [InlineData(13, 1, 0, 2, 2)]
    [InlineData(49, 0, 0, 3, 1)]
    [InlineData(6, 0, 0, 1, 6)]
    public void PartsFuseSevenToOneOfTheLevelAbove(int level1, int level2, int level3, int level, int count)
    {
        CurrencyBag bag = new CurrencyBag().SetPartCount(ModulePartType.GEAR, 1, level1).SetPartCount(ModulePartType.GEAR, 2, level2).SetPartCount(ModulePartType.GEAR, 3, level3);
        Assert.Equal(count, bag.GetPartCountWithFuse(ModulePartType.GEAR, level));
        Assert.Equal(0, bag.GetPartCountWithFuse(ModulePartType.CHIP, level));
        Assert.Throws<TitanException>(() => bag.GetPartCount(ModulePartType.GEAR, 4));
    }

    // Time costs ceil(20 * hours^0.75 * left / total) gems, free in the last 300 s when allowed;
    // resources ceil(0.03 * n^0.72); uranium ceil(1.005^n + n / 5.4).
    [Theory]
    [InlineData("time", 14400, 3600, false, 43)]
    [InlineData("time", 14400, 14100, true, 0)]
    [InlineData("time", 14400, 14099, true, 2)]
    [InlineData("time", 0, 0, false, 0)]
    [InlineData("resources", 1000, 0, false, 5)]
    [InlineData("resources", 0, 0, false, 0)]
    [InlineData("uranium", 54, 0, false, 12)]
    public void GemPricesFollowTheSettingsFactors(string of, int amount, int passed, bool freeFinish, int gems)
    {
        using (Rig.Player(Settings, """{"currencyBag":{}}"""))
        {
            GameSettingsManager settings = GameSettingsManager.Instance;
            // Worked through the formulas above. 14400 s are 4 h and 4^0.75 ≈ 2.83, so 20 × 2.83 ×
            // 10800 / 14400 ≈ 42.4 gives 43. With 300 s left the free finish gives 0, but 301 s
            // left costs ceil(56.6 × 301 / 14400) = 2. 1000 resources cost 0.03 × 1000^0.72 ≈ 4.3,
            // giving 5. 54 uranium cost 1.005^54 ≈ 1.31 plus 10, giving 12.
            Assert.Equal(gems, of == "time" ? settings.ConvertSecondsToPremium(amount, passed, freeFinish) : of == "uranium" ? settings.ConvertUraniumToPremium(amount) : settings.ConvertResourcesToPremium(amount));
        }
    }

    [Fact]
    public void MissingResourcesArePaidWithGemsAtTheSettingsPrices()
    {
        using (Rig.Player(Settings, """{"level":1,"currencyBag":{"coins":300,"gems":3}}"""))
        {
            CurrencyBag held = new CurrencyBag { coins = 300, moduleChip2 = 1 };
            CurrencyBag cost = new CurrencyBag { coins = 1300, gems = 2, moduleChip2 = 3, stardust = 2, chronoSphere = 1, expeditionToken = 5 };
            // Only what is missing is priced. The 300 held coins and the one held chip are paid as
            // they are. The five expedition tokens add nothing to the expected gems or the paid
            // bag. The cost's own 2 gems join the gem total.
            CurrencyBag paid = held.ConvertMissingToPremium(cost, CurrencySink.BUILD_UPGRADE_ROOM);
            // 1000 coins cost ceil(0.03 * 1000^0.72) = 5 gems, two level-2 chips 2 * 2, 2 stardust 2 * 5, a chrono sphere 7.
            Assert.Equal(new[] { 300, 1, 0, 0, 2 + 5 + 4 + 10 + 7 }, new[] { paid.coins, paid.moduleChip2, paid.stardust, paid.expeditionToken, paid.gems });

            CurrencyBag price = new CurrencyBag { coins = 1300, titanium = 0 };
            CurrencyBag withGems = PlayerDataManager.Instance.GetCurrencyBagWithGemsForMissingResources(price);
            Assert.Equal(new[] { 300, 5 }, new[] { withGems.coins, withGems.gems });
            // The same 1300 coins need 5 gems for the 1000 missing, but the player holds 3. So
            // PayLocal refuses and leaves coins and gems as they were.
            Assert.False(PlayerDataManager.Instance.PayLocal(price, CurrencySink.BUILD_UPGRADE_ROOM, true));
            Assert.Equal(new[] { 300, 3 }, new[] { PlayerDataManager.Instance.Coins, PlayerDataManager.Instance.Premium });
        }
    }

    [Fact]
    public void PayingTheRestWithGemsSpendsAllThatIsHeldAndTheGemPriceOfTheShortfall()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        int gems = player.Premium, coins = player.Coins;
        // The titanium asked for exceeds the held amount by exactly 1000. So all titanium and 10
        // coins are spent, and only those 1000 are priced in gems.
        Assert.True(player.PayLocal(new CurrencyBag { titanium = player.Titanium + 1000, coins = 10 }, CurrencySink.BUILD_UPGRADE_ROOM, true));
        Assert.Equal(new[] { 0, coins - 10, gems - GameSettingsManager.Instance.ConvertResourcesToPremium(1000) }, new[] { player.Titanium, player.Coins, player.Premium });
    }

    [Fact]
    public void GainsStopAtTheStorageCapButAStockAlreadyAboveItIsKept()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        Ship ship = SceneController.Instance.PlayerShip;
        // Without its vaults the ship stores only the base amount of coins, less than the player holds.
        ship.ShipController.RoomDatas.RemoveAll(room => room.roomType == RoomType.VAULT);
        int coins = player.Coins, uraniumCap = ship.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
        Assert.True(coins > ship.BuildShip.GetTotalStorageCapacity(RoomType.VAULT));
        // The 100 coins are dropped because the stock is already over the cap without vaults, yet
        // the stock itself is not cut. Uranium equal to the whole cap, added to whatever was held,
        // ends exactly at the cap.
        player.WinResourcesLocal(new CurrencyBag { coins = 100, uranium = uraniumCap }, CurrencySource.COLLECT_RESOURCE);
        Assert.Equal(new[] { coins, uraniumCap }, new[] { player.Coins, player.Uranium });
    }

    [Fact]
    public void AllianceBonusRaisesOnlyTheThreeResourcesRoundedToNearest()
    {
        using (Rig.Player(Settings, """{"level":1,"currencyBag":{},"alliance":{"rankingPoints":150}}"""))
        {
            // With 150 ranking points the 100-point step applies, a bonus of 0.1. Coins 105 × 1.1
            // = 115.5 become 116 and titanium 11; uranium 14 × 1.1 = 15.4 becomes 15, and gems
            // stay 10.
            CurrencyBag reward = new CurrencyBag { coins = 105, titanium = 10, uranium = 14, gems = 10 }.GetRewardsWithAllianceBonus();
            Assert.Equal(new[] { 116, 11, 15, 10 }, new[] { reward.coins, reward.titanium, reward.uranium, reward.gems });
        }
    }

    [Theory]
    [InlineData(null, false, 7)]
    [InlineData("loc-exp", false, 4)]
    [InlineData("loc-ev", false, 11)]
    [InlineData("loc-x", true, 3)]
    [InlineData("loc-ev", true, 5)]
    public void AttackCostFollowsLevelExpeditionAndEventFactors(string locationId, bool eventLocation, int uranium)
    {
        // Level 1 picks the progression entry with battleCost 7 when there is no location, and
        // "loc-exp" uses the expedition's own cost 4. "loc-ev" scales 7 by 1.5, which is 10.5 and
        // expected as 11. On the starmap's event location the map state's factor 0.5 also applies:
        // 7 × 0.5 = 3.5 is expected as 3, and "loc-ev" as 5.
        using (Rig.Player(Settings, """{"level":1,"currencyBag":{}}"""))
        {
            new GameObject("Starmap").AddComponent<StarmapManager>().eventLocationID = eventLocation ? locationId : "elsewhere";
            PlayerDataManager.Instance.SetMapstate(new MapState { eventState = new EventState { battleCostFactor = 0.5f } });
            SceneController.Instance.CurrentLocation = locationId == null ? null : new DiscoveredLocationData { locationId = locationId };
            CurrencyBag cost = SceneController.Instance.getCurrentAttackCost();
            Assert.Equal(uranium, cost.uranium);
            // The attack cost holds uranium and nothing else.
            Assert.Equal(1, cost.GetContentCount());
        }
    }
}
