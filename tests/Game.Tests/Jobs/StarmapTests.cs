using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class StarmapTests
{
    static StarmapTests()
    {
        LoadedGame.Layouts["starmap"] = ".:StarmapController Fog:Fog,AudioSource Fog/Plane:MeshRenderer,BoxCollider Fog/fogRenderer=Fog/Plane " +
            "Fog/Home:StarmapRegion,BoxCollider Fog/Home/data={regionId:'region-home'} Fog/Home/Base:StarmapLocation Fog/Home/Base/data={locationId:'loc-home',locationType:'HOME'} " +
            "Fog/Home/Raider:StarmapLocation Fog/Home/Raider/Enemy_Ship Fog/Home/Raider/data={locationId:'loc-1'} " +
            "Fog/Deep:StarmapRegion,BoxCollider Fog/Deep/data={regionId:'region-deep'} Fog/Deep/Far:StarmapLocation Fog/Deep/Far/data={locationId:'loc-5'}";
        LoadedGame.Layouts["LocationFloater"] = "Content/Image:Image Content/Image/ShipIcon:RawImage Content/Image/HeroMask/HeroVisual:Image Content/EventGlow Content/Name:TMP Content/Level:TMP Content/ReplaceNotificationSmall Content/ReplaceNotificationBig";
        LoadedGame.Layouts["RegionFloater"] = "Image:Image";
        LoadedGame.Layouts["AttackFloater"] = "Background/Name:TMP Background/Level/Text:TMP Background/Power/Text:TMP Background/Rewards:LootDisplayContainer Background/ReplaceButton";
    }

    [Fact]
    public void StarmapShowsTheLocationsOfTheMapStateAndALocationClickOpensItsAttackFloater()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.SwitchToStarmapScene();
        World.RunUntil(() => !SceneController.Instance.LoadingScene);

        // The revealed region's enemy shows its level; the fogged region's location has no floater.
        StarmapLocation raider = StarmapUi.Instance.Locations.Single(l => l.data.locationId == "loc-1");
        Assert.Equal("3", raider.Floater.transform.Find("Content/Level").GetComponent<TextMeshProUGUI>().text);
        Assert.Null(StarmapUi.Instance.Locations.Single(l => l.data.locationId == "loc-5").Floater);
        Assert.True(raider.Clicked());
        Assert.True(AttackFloater.Instance.gameObject.activeSelf);
        Assert.Equal("90", AttackFloater.Instance.transform.Find("Background/Power/Text").GetComponent<TextMeshProUGUI>().text);
    }
}
