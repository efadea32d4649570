/// <summary>
/// Door slots of a room three cells wide on its bottom (S) wall, in RoomData.doorPlacement's
/// numbering: the S wall runs from x = w-1 down to x = 0, so on a 3x3 room slot 6 is
/// the right cell, 7 the middle and 8 the left. NONE is a room without a door.
/// </summary>
public enum DoorPlacement
{
	NONE = -1,
	BOTTOM_RIGHT = 6,
	BOTTOM_MIDDLE = 7,
	BOTTOM_LEFT = 8
}
