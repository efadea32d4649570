using System.Linq;
using UnityEngine;
using Xunit;

public class ExpeditionTests
{
    [Fact]
    public void EnteringShowsTheStagesOfTheStateAndTheTreasureSendsCollectAndAppliesItsReward()
    {
        World.Reset();
        LoadedGame.Load();
        // The stage-2 fight is won: its treasure waits.
        PlayerDataManager.Instance.ExpeditionState["nebula"].encounter = null;
        int stardust = PlayerDataManager.Instance.CurrencyBag.stardust;
        // A click on the expedition's starmap location sets it and shows its window.
        SceneController.Instance.CurrentExpeditionId = "nebula";
        StarmapUi.Instance.ShowExpeditionWindow();
        Object.FindObjectOfType<ExpeditionWindow>().EnterClicked();
        World.RunUntil(() => !SceneController.Instance.LoadingScene);

        Assert.True(ExpeditionController.Instance.stageTreasures[2].currentStageIndicator.gameObject.activeSelf);
        // The background shows the state's tier (1).
        Assert.True(SceneController.Instance.SceneContainer.transform.Find("BackgroundLocator").GetChild(0).Find("T1").gameObject.activeSelf);

        ExpeditionUi.Instance.StageIndicatorClicked();
        ExpeditionUi.Instance.OpenChestButtonClicked();
        World.RunUntil(() => ChestsRewardWindow.Instance.gameObject.activeSelf);

        Assert.Contains("GET /client/expeditions/expeditionCollectReward?expeditionId=nebula", World.Server.Requests);
        Assert.Equal(stardust + 2, PlayerDataManager.Instance.CurrencyBag.stardust);
        Assert.Equal(3, PlayerDataManager.Instance.ExpeditionState["nebula"].stage);

        // The premium chest offered next is bought; once it has opened, only its reward shows.
        ChestsRewardWindow.Instance.OkayClicked();
        ExpeditionUi.Instance.PremiumChestOpenClicked();
        Object.FindObjectOfType<ConfirmPremiumPanel>().PayPremiumClicked();
        World.RunUntil(() => ChestsRewardWindow.Instance.gameObject.activeSelf);
        Assert.False(ChestUIWindow.Instance.gameObject.activeSelf);
    }

    // Going back to a chapter costs resetCostPerFight (5) for each fight won since its start (10 stages a chapter).
    [Theory]
    [InlineData(3, 4, "120 70 20")]
    [InlineData(2, 0, "50")]
    [InlineData(1, -1, "50")]
    public void ResetOffersEachReachedChapterForTheFightsWonSinceItsStart(int tier, int stage, string costs)
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.CurrentExpeditionId = "nebula";
        ExpeditionState state = PlayerDataManager.Instance.ExpeditionState["nebula"];
        (state.tier, state.stage) = (tier, stage);

        ExpeditionResetWindow.Instance.Show();

        Transform lines = ExpeditionResetWindow.Instance.transform.Find("ScrollRect/Content/Grid");
        Assert.Equal(costs, string.Join(" ", lines.Cast<Transform>().Where(l => l.gameObject.activeSelf).Select(l => l.Find("ActionButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text)));
    }
}
