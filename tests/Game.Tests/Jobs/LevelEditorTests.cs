using System;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LevelEditorTests
{
    /// <summary>
    /// The level editor scene on the level-editor start path: the editor's UI and its ship, with the
    /// prefabs that the ship builds from (templates under an inactive holder, so none wakes) and the
    /// parts that the loaded models must hold.
    /// </summary>
    internal static Ship EditorScene()
    {
        World.Reset();
        World.Common(Scene.LEVELEDITOR);
        World.RunUntil(() => SceneController.Instance.Loaded);
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Func<string, Type[], GameObject> prefab = (name, types) =>
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabs.transform);
            foreach (Type type in types) go.AddComponent(type);
            return go;
        };

        Properties properties = Properties.instance;
        properties.roomFlashing = new Properties.RoomFlashingParameters();
        properties.room = prefab("Room", new[] { typeof(Room), typeof(FightRoom), typeof(BuildRoom) });
        properties.room.GetComponent<FightRoom>().enabled = properties.room.GetComponent<BuildRoom>().enabled = false;
        properties.room.GetComponent<Room>().TargetCrosshairPrefab = prefab("Crosshair", new Type[0]);
        World.Child<Transform>(properties.room, "Model");
        properties.corridor = prefab("Corridor", new[] { typeof(Corridor) });
        foreach (string part in new[] { "Corner_SW", "Corner_NW", "Corner_NE", "Corner_SE", "Wall_S", "Wall_W", "Wall_N", "Wall_E" })
            World.Child<Transform>(properties.corridor, part);
        Corridor corridor = properties.corridor.GetComponent<Corridor>();
        corridor.cornerEmpty = corridor.cornerInside = corridor.cornerOutside = corridor.cornerWallH = corridor.cornerWallV = corridor.wallClosed = corridor.wallEmpty = prefab("Piece", new Type[0]);
        corridor.wallDoor = prefab("Door", new[] { typeof(MeshFilter), typeof(MeshRenderer) });
        corridor.wallDoor.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero } };
        corridor.wallDoor.GetComponent<MeshRenderer>().material.name = "Door";

        GameObject model = Resources.Load<GameObject>("Ships/Prefabs/PrefabScout");
        foreach (string part in new[] { "Body", "Ship_Top/Roof" }) World.Child<MeshRenderer>(model, part);
        foreach (string part in new[] { "WeaponsC", "WeaponsR", "WeaponsL" }) World.Child<Transform>(model, part);
        World.Child<ParticleSystem>(model, "explosion");
        foreach (string path in new[] { "Bridge_3x3/Bridge_3x3_lvl01_d02_A", "Laser_2x2/Laser_2x2_lvl01_d01_A", "Laser_2x2/Laser_2x2_lvl01_d02_A", "TradeCenter_3x3/TradeCenter_3x3_lvl01_d02_A", "Room_icons/Room_Icon_laser" })
            World.Child<MeshRenderer>(Resources.Load<GameObject>("Rooms/Prefabs/" + path), "Mesh");

        GameObject shipObject = new GameObject("Ship");
        Ship ship = shipObject.AddComponent<Ship>();
        ship.ceilingTilePrefab = prefab("Ceiling", new[] { typeof(MeshRenderer) });
        shipObject.AddComponent<FightShip>();

        GameObject ui = new GameObject("LevelEditorUi");
        ui.SetActive(false);
        LevelEditorUi editor = ui.AddComponent<LevelEditorUi>();
        editor.editorShip = shipObject.AddComponent<LevelEditorShip>();
        editor.browser = World.Child<Transform>(ui, "Browser").gameObject;
        foreach (string grid in new[] { "Names", "Levels", "Categories" }) World.Child<GridLayoutGroup>(editor.browser, grid);
        editor.buildButtonLayout = World.Child<GridLayoutGroup>(ui, "Build");
        editor.categoryLayout = World.Child<GridLayoutGroup>(ui, "Category");
        editor.aiLevelLayout = World.Child<GridLayoutGroup>(ui, "AiLevel");
        editor.emptyButtonPrefab = prefab("Button", new[] { typeof(Button) });
        World.Child<TextMeshProUGUI>(editor.emptyButtonPrefab, "Text");
        World.Child<Transform>(ui, "HeroSelectionLine/Content/Grid");
        ui.SetActive(true);
        World.Frames();
        return ship;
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
}
