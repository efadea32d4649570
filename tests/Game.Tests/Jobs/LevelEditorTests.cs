using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class LevelEditorTests
{
    /// <summary>The level editor's start (startingScene LEVELEDITOR): its scene and the ship it edits.</summary>
    internal static Ship EditorScene()
    {
        World.Reset();
        LoadedGame.Load(Scene.LEVELEDITOR);
        return LevelEditorUi.Instance.editorShip.Ship;
    }

    /// <summary>
    /// The scout in the level editor scene: the bridge (14..16, 14..16) opens south at (15, 13) unless
    /// given another door; lasers at (10, 10) and (19, 18) open at (12, 11) and (20, 20).
    /// </summary>
    internal static Ship Scout(int bridgeDoor = 7)
    {
        Ship ship = EditorScene();
        ship.LoadFromData(JsonConvert.DeserializeObject<ShipData>(@"{shipType:'SCOUT',rooms:[
            {roomType:'BRIDGE',gridX:14,gridY:14,doorPlacement:" + bridgeDoor + @",upgradeLevel:1,buildFinished:true},
            {roomId:'L1',roomType:'LASER',gridX:10,gridY:10,doorPlacement:2,upgradeLevel:1,buildFinished:true},
            {roomId:'L2',roomType:'LASER',gridX:19,gridY:18,doorPlacement:1,upgradeLevel:1,buildFinished:true}]}"));
        return ship;
    }

    [Fact]
    public void ConvertTurnsAnOldDoorAndRefitsARoomOutsideTheHull()
    {
        Ship ship = EditorScene();
        ship.LoadFromData(JsonConvert.DeserializeObject<ShipData>(@"{shipType:'SCOUT',rooms:[
            {roomType:'BRIDGE',gridX:22,gridY:19,doorPlacement:7,upgradeLevel:1,buildFinished:true},
            {roomType:'TRADE_CENTER',gridX:10,gridY:18,doorPlacement:0,upgradeLevel:1,buildFinished:true},
            {roomType:'LASER',gridX:24,gridY:11,doorPlacement:2,upgradeLevel:1,buildFinished:true}]}"));

        Assert.Equal(LevelEditorUi.FixType.EASY, ship.GetComponent<LevelEditorShip>().Convert());

        // The laser reached past the hull (column 25) and is fitted at the first valid cell; door 0 is
        // no bottom slot, so it went to BOTTOM_LEFT (8) and then turned to the next valid one (W, 10).
        Assert.True(ship.ValidateAllRooms(false, true, false));
        RoomData laser = ship.ShipController.RoomDatas[2];
        Assert.Equal(new[] { 6, 6 }, new[] { laser.gridX, laser.gridY });
        Assert.Equal(10, ship.ShipController.RoomDatas[1].doorPlacement);
    }

    // A ship loaded from the server and saved without its uuid is created through the admin sign-in;
    // the editor then shows the ship that the answer names, reloaded by its id.
    [Fact]
    public void SavingWithoutAUuidCreatesTheEditedShipAndLoadsTheOneTheServerNames()
    {
        EditorScene();
        LevelEditorUi editor = LevelEditorUi.Instance;
        editor.shipUuidInput.text = "ai-ship-1";
        editor.LoadServerClicked();
        World.RunUntil(() => editor.shipNameInput.text == "Raider");
        List<string> log = new List<string>();
        Application.logMessageReceived += (text, stack, type) => log.Add(type + " " + text);

        editor.shipUuidInput.text = "";
        editor.shipNameInput.text = "Edited";
        World.AsAdmin(editor.SaveServerClicked);
        Assert.Contains(log, l => l.StartsWith("Log admin call") && l.Contains("/admin/createShip") && l.Contains("\"name\":\"Edited\""));
        Assert.Equal(("ai-ship-1", "Raider"), (editor.shipUuidInput.text, editor.shipNameInput.text));
        World.RunUntil(() => World.Server.Requests.Last() == "GET /client/getOtherShip?shipId=ai-ship-1");
        Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
    }
}
