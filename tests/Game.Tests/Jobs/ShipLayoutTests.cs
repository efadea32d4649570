/*
 * Loads the scout ship and checks where rooms are placed, where the merged corridor mesh puts door
 * walls, and the crew's path to the closest LASER room.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ShipLayoutTests
{
    [Fact]
    public void LoadedShipLaysOutRoomsJoinsTheirDoorsByCorridorsAndFindsTheCrewAPath()
    {
        Ship ship = LevelEditorTests.Scout();

        Room laser = ship.GetRoomAtPosition(new IntVector2(11, 11));
        Assert.Equal(RoomType.BRIDGE, ship.GetRoomAtPosition(new IntVector2(16, 16)).data.roomType);
        Assert.Equal(new Vector3(-6, 0, -6), laser.transform.position);
        // A door wall stands on the corridor tile in front of each room's door.
        Vector3[] doors = ship.CorridorContainer.transform.Find("Merged/Door").GetComponent<MeshFilter>().sharedMesh.vertices;
        // Sorting by x makes the comparison independent of vertex order in the mesh.
        Assert.Equal(new[] { new Vector3(-4, 0, -5), new Vector3(-1, 0, -3), new Vector3(4, 0, 4) }, doors.OrderBy(v => v.x));

        var closest = new CrewPathfinder(ship).GetClosestRoomOfType(new IntVector2(15, 13), RoomType.LASER, false);
        Assert.Same(laser, closest.Key);
        // The path has five steps, and its last, index 4, is tile (12, 11).
        Assert.Equal(new[] { 5, 12, 11 }, new[] { closest.Value.Count, closest.Value[4].x, closest.Value[4].y });
    }
}
