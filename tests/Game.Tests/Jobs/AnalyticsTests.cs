using System.Linq;
using Xunit;

public class AnalyticsTests
{
    [Fact]
    public void TheSessionCallReachesTheGameServersAnalyticsPathWithThePlayersState()
    {
        World.Reset();
        int before = World.Server.Requests.Count;
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        bool building = SceneController.Instance.PlayerShip.ShipController.RoomDatas.Exists(r => !r.buildFinished);
        string call = "GET /analytics/session?user=" + player.playerUUID + "&";
        string balances = "&coins=" + player.Coins + "&uranium=" + player.Uranium + "&titanium=" + player.Titanium + "&gems=" + player.Premium + "&builder=" + building.ToString().ToLower() + "&";

        World.RunUntil(() => { lock (World.Server.Requests) return World.Server.Requests.Skip(before).Any(r => r.StartsWith(call) && r.Contains(balances)); });
    }
}
