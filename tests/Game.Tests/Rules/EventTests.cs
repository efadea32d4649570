/*
 * Checks when events and expeditions count as open, judged by TitanTime, the clock the game takes
 * from the server. Also covers the GameSettings lookups around them: expedition by location, gacha
 * event, level from XP, alliance bonus step and overcharge. Windows are built relative to the
 * current server time through At, so the tests do not depend on the wall clock. Tests that move
 * the server time set it back to DateTime.UtcNow.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

/// <summary>Event and expedition windows (EventState, the GameSettings lookups), TitanTime.</summary>
public class EventTests
{
    private static DateTime At(double seconds) => TitanTime.TitanUtcNow().AddSeconds(seconds);

    /// <summary>
    /// Wraps one event window, with start and end in seconds from now, in expedition settings that
    /// hold nothing else.
    /// </summary>
    private static GameSettings.ExpeditionSettings Event(double start, double end) => new GameSettings.ExpeditionSettings
    {
        eventExpeditionSettings = new GameSettings.EventExpeditionSettings { availableAt = At(start), availableUntil = At(end) }
    };

    [Fact]
    public void EventWindowsAreOpenBetweenStartAndEndOnTheServersClockAndStatesFollowTheMap()
    {
        // The player JSON carries a server time, so TitanUtcNow falls within the first minute
        // after it; the player also holds 25 expedition tokens.
        using (Rig.Player(CostTests.Settings, """{"currencyBag":{"expeditionToken":25},"serverTime":"2031-01-01T00:00:00Z"}"""))
        try
        {
            Assert.InRange(TitanTime.TitanUtcNow(), new DateTime(2031, 1, 1), new DateTime(2031, 1, 1, 0, 1, 0));
            // Four windows: one ended an hour ago, one opened 10 s ago and runs 30.5 s more, and
            // two lie ahead, starting in 2 h and in 1 h. Only the second contains now, and its
            // remaining 30.5 s are expected as 30. The next start is the earliest future one,
            // index 3, not the first one listed.
            EventState state = new EventState { availableAt = new[] { At(-7200), At(-10), At(7200), At(3600) }, availableUntil = new[] { At(-3600), At(30.5), At(9000), At(5400) } };
            ExpeditionState expedition = new ExpeditionState();
            PlayerDataManager.Instance.SetMapstate(new MapState { eventState = state, multiExpeditionState = new Dictionary<string, ExpeditionState> { { "ev", expedition } } });
            // GetExpeditionState goes from location to expedition id through the settings, then
            // into multiExpeditionState. "loc-exp" maps to "exp", which has no state, and
            // "nowhere" maps to no expedition at all.
            Assert.Same(expedition, PlayerDataManager.Instance.GetExpeditionState("loc-ev"));
            Assert.Null(PlayerDataManager.Instance.GetExpeditionState("loc-exp"));
            Assert.Null(PlayerDataManager.Instance.GetExpeditionState("nowhere"));
            Assert.True(state.IsCurrentlyActive());
            Assert.Equal(30, state.GetTotalSecondsStillAvailable());
            Assert.Equal(state.availableAt[3], state.GetNextAvailableStartingTime());

            state.availableAt = new[] { At(-7200) };
            state.availableUntil = new[] { At(-1) };
            // With only a past window the state is inactive and nothing remains; DateTime.MaxValue
            // stands for no coming start.
            Assert.False(state.IsCurrentlyActive());
            Assert.Equal(0, state.GetTotalSecondsStillAvailable());
            Assert.Equal(DateTime.MaxValue, state.GetNextAvailableStartingTime());

            GameSettings.EventExpeditionReward[] rewards = { new GameSettings.EventExpeditionReward { expeditionTokensRequired = 10 }, new GameSettings.EventExpeditionReward { expeditionTokensRequired = 25 }, new GameSettings.EventExpeditionReward { expeditionTokensRequired = 30 } };
            // With 25 tokens held and tiers requiring 10, 25 and 30, the expected tier index is 2.
            Assert.Equal(2, new GameSettings.EventExpeditionSettings { rewards = rewards }.GetCurrentRewardTierIndex());
        }
        finally
        {
            // Restores the server clock even when an assertion fails, so later tests do not run on
            // the shifted time.
            TitanTime.SetServerTime(DateTime.UtcNow);
        }
    }

    // Besides "x", the settings hold an expedition without event, one that ended long ago, and
    // events starting in one hour ("soon") and two hours ("later"); the gacha stays open 60 s.
    [Theory]
    [InlineData(-100, -30, "x")]
    [InlineData(-200, -90, "soon")]
    [InlineData(1800, 1900, "x")]
    public void TheGachaEventIsTheOpenOneElseTheNextToStart(double start, double end, string expected)
    {
        // Ended 30 s ago, x is still within the 60 s of gacha time and wins. Ended 90 s ago, it
        // has lapsed, so "soon" (in 1 h) wins over "later". Starting in 30 min, x is itself the
        // next event and wins.
        GameSettings settings = new GameSettings
        {
            secondsEventGachaActiveAfterEventExpeditionExpired = 60,
            expeditions = new Dictionary<string, GameSettings.ExpeditionSettings>
            {
                { "plain", new GameSettings.ExpeditionSettings() }, { "old", Event(-9000, -8000) }, { "later", Event(7200, 9000) },
                { "x", Event(start, end) }, { "soon", Event(3600, 5400) }
            }
        };
        Assert.Same(settings.expeditions[expected], settings.GetCurrentOrNextEventExpeditionForGacha());
    }

    [Fact]
    public void ExpeditionsAreFoundByTheirStarmapLocation()
    {
        // Location ids come back in the order of the expeditions. An unknown location gives null
        // for both id and settings, and with no event settings there is no gacha event.
        GameSettings settings = JsonConvert.DeserializeObject<GameSettings>("""{"expeditions":{"a":{"locationId":"L1"},"b":{"locationId":"L2"}}}""");
        Assert.Equal(new[] { "L1", "L2" }, settings.GetExpeditionLocationIds());
        Assert.Equal("b", settings.GetExpeditionIdForLocation("L2"));
        Assert.Same(settings.expeditions["b"], settings.GetExpeditionSettings("L2"));
        Assert.Null(settings.GetExpeditionIdForLocation("L3"));
        Assert.Null(settings.GetExpeditionSettings("L3"));
        Assert.Null(settings.GetCurrentOrNextEventExpeditionForGacha());
    }

    [Theory]
    [InlineData(99, 0)]
    [InlineData(100, 1)]
    [InlineData(250, 2)]
    public void LevelIsTheLastWhoseXpIsReached(int xp, int level)
    {
        // Reaching a threshold exactly counts: 99 XP stays at level 0, 100 gives 1, and 250 gives
        // the last level, 2.
        GameSettings settings = JsonConvert.DeserializeObject<GameSettings>("""{"playerProgression":[{"requiredXpAbs":0},{"requiredXpAbs":100},{"requiredXpAbs":250}]}""");
        Assert.Equal(level, settings.Xp2Level(xp));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1500)]
    [InlineData(1000000)]
    public void XpGainsRaiseTheLevelUpToTheLastOfTheProgression(int xp)
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        // Whatever the gain, even 1000000 XP, the stored level must match Xp2Level of the new XP
        // total.
        player.WinXp(xp);
        Assert.Equal(GameSettingsManager.Instance.GameSettings.Xp2Level(player.Xp), player.Level);
    }

    [Theory]
    [InlineData(0, false, 0)]
    [InlineData(0, true, 0.1)]
    [InlineData(100, false, 0.1)]
    [InlineData(600, true, 0.2)]
    public void AllianceBonusIsTheStepTheRankingPointsReach(int points, bool next, double bonus)
    {
        // With next false the reached step is returned; with next true, the step after it. 0
        // points reach no step and give 0, or 0.1 as the next. 100 points reach 0.1 exactly. At
        // 600, past the last step, the next is still the last one, 0.2.
        GameSettings.AllianceSettings settings = JsonConvert.DeserializeObject<GameSettings.AllianceSettings>("""{"resourceBonuses":[{"rankingPointsRequirement":100,"resourceBonus":0.1},{"rankingPointsRequirement":500,"resourceBonus":0.2}]}""");
        Assert.Equal(bonus, settings.GetResourceBonus(new AllianceData { rankingPoints = points }, next).resourceBonus);
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0.5, 0.5)]
    [InlineData(2, 1.5)]
    [InlineData(5, 2)]
    public void OverchargeGrowsFromFullChargeToItsMaximum(float chargeTime, float factor)
    {
        // With maxOverchargeTime 3 and maxOverchargeValue 2: a negative time gives 0 and 0.5 gives
        // 0.5. 2 gives 1.5, halfway between 1 and 2, and 5, past 3, stays at the maximum 2. Values
        // are compared to four decimals.
        GameSettings.FightSettings fight = new GameSettings.FightSettings { maxOverchargeTime = 3, maxOverchargeValue = 2 };
        Assert.Equal(factor, fight.GetOverchargeFactorForChargeTime(chargeTime), 4);
    }

    [Fact]
    public void TitanTimeIsTheServersClockAsLastLearned()
    {
        // A server time two hours ahead of local time makes TitanUtcNow and TitanNow both run two
        // hours ahead of the machine's clocks, within about 36 s; TitanNow is of local kind.
        TitanTime.SetServerTime(DateTime.Now.AddHours(2));
        Assert.InRange((TitanTime.TitanUtcNow() - DateTime.UtcNow).TotalHours, 1.99, 2.01);
        Assert.Equal(DateTimeKind.Local, TitanTime.TitanNow().Kind);
        Assert.InRange((TitanTime.TitanNow() - DateTime.Now).TotalHours, 1.99, 2.01);
        // Puts the server clock back to the machine's UTC time for the tests that follow.
        TitanTime.SetServerTime(DateTime.UtcNow);
    }
}
