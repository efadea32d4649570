using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AllianceWarTests
{
    [Fact]
    public void TheWarButtonOpensTheWarSceneWithBothFleetsInStaggeredColumns()
    {
        World.Reset();
        LoadedGame.Load();
        // Nothing in the game fetches the war state yet; it holds what the server would send.
        AllianceButtons.Instance.WarState = JsonConvert.DeserializeObject<AllianceWarState>(@"{friendlyWave:1,enemyWave:0,
            enemyPlayers:[{playerId:'e1',encounter:{name:'Raider',level:7}},{playerId:'e2',encounter:{name:'Reaver',level:6}},{playerId:'e3',encounter:{name:'Marauder',level:5}}],
            friendlyPlayers:[{playerId:'player-1',encounter:{name:'Captain Vega',level:5}}]}");

        AllianceButtons.Instance.AllianceWarClicked();
        World.RunUntil(() => SceneController.Instance.CurrentScene == Scene.ALLIANCEWAR && !SceneController.Instance.LoadingScene);
        AllianceWarContoller war = AllianceWarContoller.Instance;
        World.Frames(3);

        Assert.True(AllianceWarUi.Instance.gameObject.activeSelf);
        Assert.Equal("Wave1(Clone)", SceneController.Instance.SceneContainer.transform.Find("BackgroundLocator").GetChild(0).name);
        // Column 1 holds one ship, column 2 two ships staggered around it; friends fan out to the left.
        Assert.Equal(new[] { new Vector3(10, -2, 0), new Vector3(20, 0, 0), new Vector3(20, -4, 0), new Vector3(-10, -2, 0) }, war.Locations.Select(l => l.transform.localPosition));
        // Each ship has a floater with its name; enemies show the wave's icon, the player his own.
        var icons = Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.name == "Name" && t.transform.parent.name == "Encounter").ToDictionary(t => t.text, t => t.transform.parent.Find("Image").GetComponent<Image>().sprite.name);
        Assert.Equal("Floater_AllianceWar_Enemy_Wave1", icons["Marauder"]);
        Assert.Equal("Floater_AllianceWar_Player", icons["Captain Vega"]);
    }
}
