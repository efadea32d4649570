/*
 * Covers the player's currencies and name. The tests check local paying and earning against
 * storage limits, the resource panel text, and a sync that restores the server's balance. They
 * also cover naming through the name entry window. Count matches exact requests across the whole
 * log, so callers take a count before acting and compare against it.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayerTests
{
    /// <summary>Types the name into the open name entry window and confirms it.</summary>
    internal static void EnterName(string name)
    {
        Transform window = CommonUi.Instance.OverlayContainer.GetComponentInChildren<NameEntryWindow>().transform;
        window.Find("NameEntryBox").GetComponent<InputField>().text = name;
        window.Find("ConfirmButton").GetComponent<TitanButton>().OnPointerClick(null);
    }

    /// <summary>How often the server stand-in has received the call (it keeps the calls of every test).</summary>
    internal static int Count(string request)
    {
        return World.Server.Requests.Count(r => r == request);
    }

    [Fact]
    public void PayingAndEarningStayWithinStorageShowOnThePanelAndASyncRestoresTheServersBalance()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        TextMeshProUGUI coinsText = ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/CoinsPanel/Text").GetComponent<TextMeshProUGUI>();

        Assert.True(player.PayLocal(new CurrencyBag { coins = 1000, titanium = 500 }, CurrencySink.BUILD_UPGRADE_ROOM));
        // 501 gems is more than the 500 held, so the payment is refused and nothing is taken.
        Assert.False(player.PayLocal(new CurrencyBag { gems = 501 }, CurrencySink.BUILD_UPGRADE_ROOM));
        // Coins are capped by storage, so the expected 7000 equals the vault total of 5000 + 2000.
        player.WinResourcesLocal(new CurrencyBag { coins = 5000, gems = 20 }, CurrencySource.COLLECT_RESOURCE);
        World.Frames(60);

        Assert.Equal(7000, player.Coins);
        Assert.Equal(3500, player.Titanium);
        Assert.Equal(520, player.Premium);
        Assert.Equal("7000", coinsText.text);

        // The sync replaces the local balances with the server's, so coins drop to 6000.
        player.StartCoroutine(player.SyncWithServer());
        World.RunUntil(() => !player.IsSyncing);
        Assert.Equal(6000, player.Coins);
    }

    [Fact]
    public void APlayerWithoutANameEntersOneThatTheAvatarShowsAndTheServerGets()
    {
        World.Reset();
        LoadedGame.Load();
        GameObject window = CommonUi.Instance.ShowNameEntryWindow(); // as the start does for a player without a name
        Assert.Equal("Choose your name", window.transform.Find("Title").GetComponent<TextMeshProUGUI>().text);

        int renames = Count("POST /client/renamePlayer");
        // The surrounding spaces are trimmed, so the stored and displayed name is Orion.
        EnterName(" Orion ");
        World.RunUntil(() => Count("POST /client/renamePlayer") > renames);

        Assert.False(window.activeSelf);
        Assert.Equal("Orion", PlayerDataManager.Instance.PlayerName);
        Assert.Equal("Orion", PlayerAvatar.Instance.transform.Find("Name").GetComponent<TextMeshProUGUI>().text);
    }
}
