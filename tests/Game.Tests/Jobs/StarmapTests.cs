/*
 * Opens the starmap after a normal load and checks what the starmap layout and the server's map
 * state make of it: enemy floaters, a location click that opens the attack floater, and the fog
 * texture's alpha for a revealed and a hidden region after Fog.Reveal.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class StarmapTests
{
    [Fact]
    public void StarmapShowsTheLocationsOfTheMapStateAndALocationClickOpensItsAttackFloater()
    {
        OpenStarmap();

        // The revealed region's enemy shows its level; the fogged region's location has no floater.
        StarmapLocation raider = StarmapUi.Instance.Locations.Single(l => l.data.locationId == "loc-1");
        Assert.Equal("3", raider.Floater.transform.Find("Content/Level").GetComponent<TextMeshProUGUI>().text);
        Assert.Null(StarmapUi.Instance.Locations.Single(l => l.data.locationId == "loc-5").Floater);
        // Clicked must return true for the raider, and the attack floater it opens shows that
        // location's power as text.
        Assert.True(raider.Clicked());
        Assert.True(AttackFloater.Instance.gameObject.activeSelf);
        Assert.Equal("90", AttackFloater.Instance.transform.Find("Background/Power/Text").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void FogCoversAHiddenRegionFullyAndLiftsOverARevealedOne()
    {
        OpenStarmap();
        // The region map's red channel: revealed region-home (0) left, fogged region-deep (2) right.
        Texture2D map = new Texture2D(8, 4);
        for (int x = 0; x < 8; x++)
        {
            for (int y = 0; y < 4; y++) map.SetPixel(x, y, new Color(x < 4 ? 0 : 2.5f / 255, 0, 0));
        }
        Fog.Instance.regionMap = map;
        Fog.Instance.filterSize = 1;

        Fog.Instance.Reveal("region-home");

        Texture2D fog = SceneController.Instance.FogTexture;
        // x = 1 and x = 6 sit inside the left and right halves, away from the border at x = 4: the
        // revealed half must read alpha 0 and the hidden half alpha 1.
        Assert.Equal(new[] { 0f, 1f }, new[] { fog.GetPixel(1, 1).a, fog.GetPixel(6, 1).a });
    }

    /// <summary>
    /// Both starmap tests share this setup, so each starts from a reset world and a fresh load.
    /// </summary>
    private static void OpenStarmap()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.SwitchToStarmapScene();
        // Waits until SceneController has finished the switch; SceneFiles builds the starmap
        // layout into the new scene object while this wait runs.
        World.RunUntil(() => !SceneController.Instance.LoadingScene);
    }
}
