// The start example: does the engine's part of starting the game and no more. It starts the game
// server stand-in on 127.0.0.1, runs the first scene's AutoLoad, builds the objects of the Common
// scene as Unity would load them (all components in place before any Awake), sets what the
// Inspector sets, then runs frames until SceneController reports Loaded or an error window opens.
// The start path is the level editor's (startingScene = LEVELEDITOR): it loads the game's data
// from the server without the editor-made layout (loading screen, ships, UI) that the normal path
// looks up.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

public static class StartExample
{
    public static int Main()
    {
        using (GameServer.Server server = new GameServer.Server(FreePort()))
        {
            // The first scene: AutoLoad asks for the Common scene, which loads at the next frame.
            new GameObject("AutoLoad").AddComponent<AutoLoad>();
            EngineHost.RunFrame();
            EngineHost.RunFrame();
            CreateCommonScene(server.Address, Scene.LEVELEDITOR);
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!SceneController.Instance.Loaded && !ErrorWindow.Opened && DateTime.UtcNow < deadline)
            {
                EngineHost.RunFrame();
                Thread.Sleep(16);
            }
            if (!SceneController.Instance.Loaded)
            {
                Console.WriteLine("The start did not reach SceneController.Loaded");
                return 1;
            }
            Console.WriteLine("SceneController.Loaded after " + Time.frameCount + " frames; server calls: " + string.Join(", ", server.Requests));
            Console.WriteLine("Asset bundles for app version 1: " + GameSettingsManager.Instance.GameSettings.assetBundleVersions["1"].Length);
            Console.WriteLine("Bridge: " + (RoomPropertiesManager.Instance.GetRoomProperties(RoomType.BRIDGE).upgradeValues.Length - 1) + " levels, level 1 costs " + RoomPropertiesManager.Instance.GetRoomProperties(RoomType.BRIDGE).upgradeValues[1].cost.coins + " coins");
            Console.WriteLine("Laser level 2 damage: " + RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.LaserRoomUpgradeValue>(RoomType.LASER, 2).damage);
            Console.WriteLine("Ship types: " + ShipPropertiesManager.Instance.GetProperties(ShipType.ANNIHILATOR).requiredBridgeLevel + " bridge levels to an annihilator");
            Console.WriteLine("Armory: " + ArmoryManager.GetResearchArmoryData().Count + " research types");
            return 0;
        }
    }

    /// <summary>
    /// The Common scene's objects that the start runs, their fields set as the Inspector sets them.
    /// The scene's root stays inactive until everything is in place, so Awake runs as at a load;
    /// addMore adds the rest of the scene before that.
    /// </summary>
    public static GameObject CreateCommonScene(string serverAddress, Scene startingScene, Action<GameObject> addMore = null)
    {
        GameObject common = new GameObject("Common");
        common.SetActive(false);

        AddProperties(common, serverAddress);
        common.AddComponent<LocalizationController>();
        common.AddComponent<PlayerDataManager>();
        common.AddComponent<CommunicationUtils>();
        common.AddComponent<FacebookManager>();
        common.AddComponent<GameSettingsManager>();
        common.AddComponent<RoomPropertiesManager>().getRoomPropertiesUrl = "/client/data/getRoomProperties";
        common.AddComponent<ShipPropertiesManager>().getShipPropertiesUrl = "/client/data/getShipProperties";
        common.AddComponent<ArmoryManager>();
        common.AddComponent<AssetBundleLoader>();
        common.AddComponent<SceneController>().startingScene = startingScene;

        GameObject camera = new GameObject("Main Camera");
        camera.transform.SetParent(common.transform);
        CameraControl cameraControl = camera.AddComponent<CameraControl>();
        cameraControl.background = new GameObject("Background");
        cameraControl.background.transform.SetParent(common.transform);
        new GameObject("Camera", typeof(Camera)).transform.SetParent(camera.transform);
        GameObject motionEffect = new GameObject("Motion Effect");
        motionEffect.transform.SetParent(camera.transform);
        new GameObject("Particles", typeof(ParticleSystem)).transform.SetParent(motionEffect.transform);
        new GameObject("OverlayCameraModels").AddComponent<Camera>().transform.SetParent(common.transform);
        new GameObject("CameraTopOverlayUI").AddComponent<Camera>().transform.SetParent(common.transform);

        addMore?.Invoke(common);
        common.SetActive(true);
        return common;
    }

    /// <summary>Properties as the Inspector sets it: a live build whose server is at serverAddress.</summary>
    public static Properties AddProperties(GameObject common, string serverAddress)
    {
        Properties properties = common.AddComponent<Properties>();
        properties.LIVE_BUILD = true;
        properties.AppVersion = 1f;
        string urls = File.ReadAllText(Path.Combine(GameServer.Server.DataDirectory, "urls.json"));
        properties.urls = JsonConvert.DeserializeObject<Properties.ServerRequests>(urls);
        properties.urls.serverAddress = serverAddress;
        properties.urls.analyticsServerAddress = serverAddress + "/analytics/";
        return properties;
    }

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
