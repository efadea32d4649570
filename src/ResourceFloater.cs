/*
 * A clickable marker on a room that collects that room's resources through its parent ship,
 * returning CollectFrom's result.
 */
using UnityEngine;

public class ResourceFloater : MonoBehaviour
{
	public Room LinkedRoom { set { linkedRoom = value; } }

	private Room linkedRoom;

	public bool Clicked()
	{
		return linkedRoom.ParentShip.BuildShip.CollectFrom(linkedRoom);
	}
}
