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
        string call = null;
        World.RunUntil(() => (call = World.Server.Requests.Skip(before).FirstOrDefault(r => r.StartsWith("GET /analytics/session?"))) != null);

        Assert.Contains("user=" + PlayerDataManager.Instance.playerUUID + "&", call);
        Assert.Contains("&coins=8000&", call);
        Assert.Contains("&builder=" + SceneController.Instance.PlayerShip.ShipController.RoomDatas.Exists(r => !r.buildFinished).ToString().ToLower() + "&", call);
    }
}
