using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class ServerCallsTests
{
    [Fact]
    public void ACallAnswered401AuthenticatesAndIsSentAgainWithTheSessionCookie()
    {
        World.Reset();
        GameObject common = new GameObject("Common");
        common.SetActive(false);
        Properties properties = common.AddComponent<Properties>();
        properties.LIVE_BUILD = true;
        properties.AppVersion = 1f;
        properties.urls = JsonConvert.DeserializeObject<Properties.ServerRequests>(File.ReadAllText(Path.Combine(GameServer.Server.DataDirectory, "urls.json")));
        properties.urls.serverAddress = World.Server.Address;
        common.AddComponent<LocalizationController>();
        common.AddComponent<PlayerDataManager>();
        CommunicationUtils communication = common.AddComponent<CommunicationUtils>();
        common.AddComponent<FacebookManager>();
        common.AddComponent<GooglePlayManager>();
        common.SetActive(true);
        int before = World.Server.Requests.Count;

        communication.StartAuthenticationWithVendorId();
        TitanWWW call = new TitanWWW(properties.urls.client.getShip);
        communication.StartCoroutine(communication.WaitForRequest(call));
        World.RunUntil(() => call.done);

        Assert.Equal(new[] { "GET /client/getShip", "POST /client/authenticate", "GET /client/getShip" }, World.Server.Requests.Skip(before).Where(r => r.Contains("/getShip") || r.Contains("/authenticate")));
        Assert.True(call.answer.isSuccess);
        Assert.Equal("GUNSHIP", JsonConvert.DeserializeObject<ShipData>(call.answer.text).shipType.ToString());
        Assert.Equal("player-1", PlayerDataManager.Instance.playerUUID);
    }
}
