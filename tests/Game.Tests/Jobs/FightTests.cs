using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class FightTests
{
    private readonly ITestOutputHelper output;
    public FightTests(ITestOutputHelper output) { this.output = output; }

    static T Part<T>(string path) where T : Component
    {
        GameObject go = Resources.Load<GameObject>(path);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    [Fact]
    public void Explore()
    {
        World.Reset();
        LoadedGame.Layouts["fight"] = "Controller:FightController";
        LoadedGame.Layouts["FightHeroSelectionUI"] += " .:ScoutWorldInput";
        LoadedGame.Layouts["FightUi"] += " FightWorldInput:FightWorldInput RetreatButton:Image RetreatButton/targetGraphic=RetreatButton .:CanvasGroup";
        LoadedGame.Layouts["EndgamePanel"] += " VictoryHeader:Animation .:AudioSource endGameSource=. Animation.clip=Endgame";
        LoadedGame.Layouts["StatsBubble"] = "UpgradeValues Text:TMP";
        LoadedGame.Layouts["BasicShield"] = ".:Shield,MeshRenderer,AudioSource";
        LoadedGame.Layouts["AbilityButton"] = ".:Image AbilityIcon:Image Elite:Image AbilityIconCharging:Image AbilityButtonCharging:Image Charge:TMP DisabledEffect WalkingEffect DestroyedEffect HealthBar/Slider:Slider";
        LoadedGame.Layouts["PremiumAbilityButton"] = ".:Image AbilityIcon:Image CostPanel/CostLabel:TMP ChargePanel/ChargeLabel:TMP AbilityIconDisabled:Image AbilityButtonDisabled:Image";
        LoadedGame.Layouts["Common"] += " PlayerShip:Animator EnemyShip:Animator,FightAi EnemyShip/FightAi.enabled=false UiCanvas/OverlayFadeOut:CanvasGroup UiCanvas/rewardSource=UiCanvas";
        for (int n = 2; n <= 3; n++)
            for (int d = 1; d <= 2; d++) LoadedGame.BuildLayout(Resources.Load<GameObject>(string.Format("Rooms/Prefabs/Destroyed_{0}x{0}/Destroyed_{0}x{0}_lvl01_d0{1}_A", n, d)), "Model");
        LoadedGame.Layouts["Room"] += " FightRoom.bridgeDestrutionEffect=@RoomExplosion FightRoom.roomDestrutionEffect=@RoomExplosion";
        LoadedGame.Layouts["RoomExplosion"] = ".:ParticleSystem,MeshRenderer";
        LoadedGame.Layouts["CombatSlot"] = ".:TitanButton Visual:Image CostIcon:Image CostText:TMP Requirement:TMP";
        World.Child<Transform>(Resources.Load<GameObject>("Ships/Prefabs/PrefabGunship"), "WeaponsC/Laser_1");
        foreach (string effect in new[] { "Laser", "Turret" })
        {
            foreach (string part in new[] { "Flash", "Ready", "Impact" }) Part<ParticleSystem>("Effects/Prefabs/" + effect + "/" + part);
            Part<Impact>("Effects/Prefabs/" + effect + "/Impact");
            Part<Projectile>("Effects/Prefabs/" + effect + "/Projectile").speed = 50;
        }
        LoadedGame.Load();
        var seen = new System.Collections.Generic.HashSet<string>();
        Application.logMessageReceived += (t, s, ty) => { if ((ty == LogType.Error || ty == LogType.Exception) && seen.Add(t + s.Split('\n')[0])) output.WriteLine("ERR!! " + t + " @ " + string.Join(" | ", s.Split('\n').Take(3))); };
        Properties.instance.maxGameLength = 180;
        CameraControl.Instance.fightBackgrounds = new[] { new GameObject("FightBackground") };
        SceneController.Instance.CurrentLocation = PlayerDataManager.Instance.MapState.discoveredRegions["region-home"][0];
        SceneController.Instance.StartFightWithStatusChecks();
        World.RunUntil(() => SceneController.Instance.CurrentScene == Scene.FIGHT && !SceneController.Instance.LoadingScene);
        World.Frames(30);
        output.WriteLine("OUT! hero sel active " + FightHeroSelectionUI.Instance.gameObject.activeInHierarchy);
        FightHeroSelectionUI.Instance.AttackClicked();
        World.RunUntil(() => FightController.Instance.FightStarted && SceneController.Instance.CurrentBattleId != null, 30);
        output.WriteLine("OUT! battle " + SceneController.Instance.CurrentBattleId + " uranium " + PlayerDataManager.Instance.CurrencyBag.uranium);
        output.WriteLine("OUT! " + string.Join(" ", World.Server.Requests.Skip(17)));
        Ship player = SceneController.Instance.PlayerShip, enemy = SceneController.Instance.EnemyShip;
        FightRoom laser = player.Rooms.First(r => r.data.roomType == RoomType.LASER).FightRoom;
        FightRoom target = enemy.Rooms.First(r => r.data.roomType == RoomType.LASER).FightRoom;
        output.WriteLine("OUT! laser dmg " + laser.GetFinalDamage(laser.crewHero?.Hero) + " crew " + (laser.crewHero != null) + " target hp " + target.CurrentHp + "/" + target.MaxHp + " bridge " + enemy.Bridge.FightRoom.CurrentHp);
        laser.FullCharge();
        laser.Shoot(target.Room.Center);
        World.Frames(60);
        output.WriteLine("OUT! target hp " + target.CurrentHp + "/" + target.MaxHp + " bridge " + enemy.Bridge.FightRoom.CurrentHp);
        enemy.Bridge.FightRoom.Damage(100000, true);
        World.RunUntil(() => FightController.Instance.Gameover && World.Server.Requests.Contains("POST /client/battle/finishBattle"), 30);
        World.Frames(400);
        output.WriteLine("OUT! starmapbutton " + FightUi.Instance.endGamePanel.goToStarmapButton.gameObject.activeSelf + " rewards " + FightUi.Instance.endGamePanel.transform.Find("Other/RewardPanel/Content").childCount);
        output.WriteLine("OUT! endgame " + FightUi.Instance.endGamePanel.gameObject.activeSelf + " victory " + FightController.Instance.Victory + " coins " + PlayerDataManager.Instance.CurrencyBag.coins);
        output.WriteLine("OUT! " + string.Join(" ", World.Server.Requests.Skip(17)));
    }
}
