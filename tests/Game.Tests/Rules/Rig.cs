using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Setups of the rules tests: the Common scene loaded from the game server stand-in (level editor
/// start), then the game settings and player data a test gives, loaded by the managers' own Load
/// from the test's own answers.
/// </summary>
public static class Rig
{
    public static void Loaded()
    {
        World.Reset();
        World.Common();
        World.RunUntil(() => SceneController.Instance.Loaded || ErrorWindow.Opened);
        Assert.True(SceneController.Instance.Loaded);
    }

    public static Answers Player(string settings, string player)
    {
        Loaded();
        // Without a server time of the test's own, the player's is now, so TitanTime keeps the local clock.
        JObject data = JObject.Parse(player);
        data["serverTime"] = data["serverTime"] ?? System.DateTime.UtcNow;
        Answers answers = new Answers().On("/client/data/getGameSettings", 200, settings).On("/client/getPlayer", 200, data.ToString());
        Properties.instance.urls.serverAddress = answers.Address;
        Run(GameSettingsManager.Instance.Load());
        Run(PlayerDataManager.Instance.Load());
        return answers;
    }

    /// <summary>The Common objects that the request queue works with, as the scene holds them, on that server.</summary>
    public static void Communication(string address)
    {
        World.Reset();
        GameObject common = new GameObject("Common");
        common.SetActive(false);
        StartExample.AddProperties(common, address);
        foreach (System.Type type in new[] { typeof(LocalizationController), typeof(PlayerDataManager), typeof(CommunicationUtils), typeof(FacebookManager), typeof(GooglePlayManager), typeof(ErrorCanvas) }) common.AddComponent(type);
        common.SetActive(true);
    }

    /// <summary>Runs the coroutine to its end on the scene controller.</summary>
    public static void Run(IEnumerator routine)
    {
        bool done = false;
        SceneController.Instance.StartCoroutine(Then(routine, () => done = true));
        World.RunUntil(() => done);
    }

    private static IEnumerator Then(IEnumerator routine, System.Action then)
    {
        yield return routine;
        then();
    }
}
