using UnityEngine;
using Xunit;

public class GachaTests
{
    static GachaTests()
    {
        LoadedGame.Layouts["gacha"] = "Basic_room Premium_room Event_room Warp_Effect_Basic/Flash:ParticleSystem Warp_Effect_Premium/Flash:ParticleSystem Warp_Effect_Event/Flash:ParticleSystem " +
            "Warp_Effect_Basic:ParticleSystem Warp_Effect_Premium:ParticleSystem Warp_Effect_Event:ParticleSystem Silouhette_Plane/Char_01:MeshRenderer Color_Plane/Char_01:MeshRenderer";
        LoadedGame.Layouts["GachaRewardPreviewCard"] = ".:GachaRewardPreviewCard,Image,TitanClickable Hero:Image Currency:Image Stars:StarContainer Top:TMP Bottom:TMP Elite Legendary " +
            "background=. clickable=. hero=Hero currency=Currency starContainer=Stars topLine=Top bottomLine=Bottom elite=Elite legendary=Legendary";
        LoadedGame.Layouts["GachaUi"] += " AnimatedCard@GachaRewardPreviewCard .:AudioSource warpSound=. rewardSound=.";
        LoadedGame.Layouts["GachaPreviewWindow"] += " ScrollView/content=ScrollView/Content";
    }

    [Fact]
    public void PremiumDrawPaidWithGemsAsksTheServerPaysRevealsTheWonHeroAndReopensThePreview()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.SwitchToGachaScene();
        World.RunUntil(() => !SceneController.Instance.LoadingScene);
        int gems = PlayerDataManager.Instance.CurrencyBag.gems;

        GachaUi.Instance.GachaSelectionInstance.PremiumGachaClicked();
        GachaUi.Instance.GachaPreviewInstance.SingleClicked();
        ConfirmPremiumPanel.Instance.PayPremiumClicked();
        GameObject preview = GachaUi.Instance.GachaPreviewInstance.gameObject;
        Assert.False(preview.activeSelf);
        // The player taps through the reveal until the preview window is back.
        World.RunUntil(() => preview.activeSelf || Tap());

        Assert.Contains("GET /client/gacha", World.Server.Requests);
        Assert.Equal(gems - 100, PlayerDataManager.Instance.CurrencyBag.gems);
        Assert.Contains(HeroSelectionLine.Instance.HeroInventory, h => h.GetHeroId() == "hero-won");
    }

    private static bool Tap()
    {
        GachaUi.Instance.OnClick();
        return false;
    }
}
