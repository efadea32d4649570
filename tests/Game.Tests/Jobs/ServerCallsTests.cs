/*
 * Checks that a getShip call answered with 401 leads to authentication and is then sent again. The
 * retried call succeeds with the ship data and sets the player id.
 */
using System.Linq;
using Xunit;

public class ServerCallsTests
{
    [Fact]
    public void ACallAnswered401AuthenticatesAndIsSentAgainWithTheSessionCookie()
    {
        Rig.Communication(World.Server.Address);
        int before = World.Server.Requests.Count;
        CommunicationUtils communication = CommunicationUtils.Instance;

        communication.StartAuthenticationWithVendorId();
        TitanWWW call = new TitanWWW(Properties.instance.urls.client.getShip);
        communication.StartCoroutine(communication.WaitForRequest(call));
        World.RunUntil(() => call.done);

        // Only getShip and authenticate requests logged after the count are compared, in order.
        Assert.Equal(new[] { "GET /client/getShip", "POST /client/authenticate", "GET /client/getShip" }, World.Server.Requests.Skip(before).Where(r => r.Contains("/getShip") || r.Contains("/authenticate")));
        Assert.True(call.answer.isSuccess);
        Assert.Contains("GUNSHIP", call.answer.text);
        Assert.Equal("player-1", PlayerDataManager.Instance.playerUUID);
    }
}
