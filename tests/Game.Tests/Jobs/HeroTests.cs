using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class HeroTests
{
    [Fact]
    public void HeroesFromTheServerShowTheirLevelAndStrengthAndOnePickedForAnEmptySlotTakesItsRoom()
    {
        FightTests.LoadGame();
        Assert.Equal(new[] { "hero-2", "hero-3", "hero-1" }, HeroSelectionLine.Instance.HeroInventory.Select(h => h.GetHeroId()));
        // The hero button opens the first hero: 300 xp reach level 2; strength is 1 for two stars
        // plus the level's skill 1.2 by the stars' factor 1.1, rounded.
        BuildUi.Instance.HeroButtonClicked();
        Transform panel = HeroInfoPanel.Instance.transform;
        Assert.Equal("2", panel.Find("HeroContainer/HeroLevelBackground/HeroLevel").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal("2", panel.Find("StatsContainer/Strength/Text").GetComponent<TextMeshProUGUI>().text);

        CommonUi.Instance.CloseAllOverlays();
        FightTests.EnterFight();
        // The third combat slot is empty; the shield warden's card in the hero line fills it.
        FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(2).GetComponent<TitanButton>().onClick.Invoke();
        HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>().First(c => c.hero.GetHeroId() == "hero-3").GetComponent<TitanButton>().onClick.Invoke();
        World.RunUntil(() => World.Server.Requests.Contains("POST /client/heroes/activateHero"));
        Room shieldRoom = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.SHIELD);
        Assert.Equal("hero-3", shieldRoom.data.heroId);
        Assert.Equal(3, SceneController.Instance.PlayerShip.GetActiveHeroes().Count);
    }

    /// <summary>The player wins hero-4, a second rocket ace (a copy of hero-2's data), not in the team.</summary>
    internal static void WinFourthHero()
    {
        Hero.HeroData won = Newtonsoft.Json.JsonConvert.DeserializeObject<Hero.HeroData>(Newtonsoft.Json.JsonConvert.SerializeObject(HeroSelectionLine.Instance.HeroInventory.Find(h => h.GetHeroId() == "hero-2").data));
        (won.heroId, won.active) = ("hero-4", false);
        PlayerDataManager.WinHeroLocal(won, CurrencySource.GACHA, "", null);
    }

    // The three heroes of the start are each needed for the ship's weapon rooms: a fourth, won
    // rocket ace (up to four stars) is picked as the fusion's material.
    [Fact]
    public void AFusionWithARareHeroIsConfirmedPastItsWarningAndTakesTheTraitLevelsFromTheServer()
    {
        World.Reset();
        LoadedGame.Load();
        WinFourthHero();
        HeroInfoPanel panel = HeroInfoPanel.Instance;
        panel.Open(HeroSelectionLine.Instance.HeroInventory.Find(h => h.GetHeroId() == "hero-1"), HeroInfoPanel.HeroInfoPanelTab.FUSION);
        panel.StartFusionClicked();
        HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>().First(c => c.hero.GetHeroId() == "hero-4").GetComponent<TitanButton>().onClick.Invoke();
        Assert.True(ConfirmFusionPanel.Instance.gameObject.activeSelf && !panel.gameObject.activeSelf);
        Assert.Equal(LocalizationController.instance.Localize("ConfirmFusion_RARITY_Title"), ConfirmFusionPanel.Instance.transform.Find("BubbleLeft/Title").GetComponent<TextMeshProUGUI>().text);
        ConfirmFusionPanel.Instance.ConfirmClicked();
        Assert.Equal(new[] { "hero-4" }, panel.SelectedHeroes.Select(h => h.GetHeroId()));
        // Its coins exceed the player's 6000: gems pay the rest.
        panel.ConfirmFusionClicked();
        ConfirmPremiumPanel.Instance.PayPremiumClicked();
        Transform traits = panel.transform.Find("StatsContainer/Traits/TraitContainer");
        World.RunUntil(() => LeanTween.isTweening(traits.GetChild(1).Find("Icon").gameObject));

        // The server's answer raises the second trait (2, 1, 1 to 2, 2, 1).
        Assert.Equal(new[] { 2, 2, 1 }, HeroSelectionLine.Instance.HeroInventory.Find(h => h.GetHeroId() == "hero-1").data.traitLevels);
        Assert.False(LeanTween.isTweening(traits.GetChild(0).Find("Icon").gameObject) || LeanTween.isTweening(traits.GetChild(2).Find("Icon").gameObject));
    }

    [Theory]
    [InlineData(2, 250, 100, 350, 2)]
    [InlineData(1, 900, 500, 1000, 4)]
    [InlineData(1, 1000, 50, 1000, 4)]
    public void GainedXpRaisesTheLevelUpToTheMaxLevelOfTheHerosStars(int stars, int xp, int gain, int expectedXp, int expectedLevel)
    {
        FightTests.LoadGame();
        Hero hero = HeroSelectionLine.Instance.HeroInventory[0];
        hero.data.currentStars = stars;
        hero.data.xp = xp;
        hero.GainXp(gain);
        Assert.Equal(new[] { expectedXp, expectedLevel, expectedXp - xp }, new[] { hero.data.xp, hero.GetLevel(), hero.lastXPGain });
    }

    [Theory]
    [InlineData(1, RoomType.LASER, TraitType.LASERPROTON)]
    [InlineData(0, RoomType.LASER, TraitType.LASER)]
    [InlineData(1, RoomType.ROCKET, TraitType.LASER)]
    public void ASpecialAbilityIsUsedOnceItsStarsUnlockItAndOnlyInARoomOfTheHerosType(int stars, RoomType room, TraitType expected)
    {
        FightTests.LoadGame();
        Hero hero = new Hero(new Hero.HeroData
        {
            heroId = "h", currentStars = stars, traitLevels = new[] { 1, 1 },
            heroType = new Hero.HeroType { roomType = RoomType.LASER, traits = new[] { new Trait { type = TraitType.LASER }, new Trait { type = TraitType.LASERPROTON, effectName = "Proton" } } }
        });
        hero.AssignToRoom(SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == room));
        Assert.Equal(expected, hero.GetTraitType());
    }
}
