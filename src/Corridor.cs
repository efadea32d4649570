/*
 * Rebuilds one corridor tile's four walls and four corners from the types of its eight
 * neighbouring tiles. Awake indexes the tile's child objects by the position in their names.
 * AutoTile then picks a prefab for each slot, and SetWall or SetCorner swap the slot's current
 * object for a pooled instance of that prefab in the same place in the hierarchy. Awake must run
 * before AutoTile, since the swaps look up the slots Awake recorded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Corridor : MonoBehaviour {
    public GameObject cornerEmpty;
    public GameObject cornerInside;
    public GameObject cornerOutside;
    public GameObject cornerWallH;
    public GameObject cornerWallV;
    public GameObject wallClosed;
    public GameObject wallDoor;
    public GameObject wallEmpty;

    /// <summary>
    /// Enum names must match the suffixes of the child names, compared without case, so a child
    /// named Corner_ne fills NE.
    /// </summary>
    private enum CornerPosition { SW, NW, NE, SE }
    private Dictionary<CornerPosition, GameObject> cornerParts;
	public enum WallPosition { 	S, W, N, E}
    private Dictionary<WallPosition, GameObject> wallParts;

    void Awake() {
        cornerParts = new Dictionary<CornerPosition, GameObject>();
        wallParts = new Dictionary<WallPosition, GameObject>();
        // Only children whose name begins with Corner or Wall before the first underscore are
        // indexed; others are ignored. A second child for the same position makes Add throw, and
        // an unknown suffix makes Enum.Parse throw.
        foreach (Transform child in transform) {
            string[] typeAndPosition = child.name.Split('_');
            if (typeAndPosition[0] == "Corner") {
                CornerPosition pos = (CornerPosition)Enum.Parse(typeof(CornerPosition), typeAndPosition[1], true);
                cornerParts.Add(pos, child.gameObject);
            }
            if (typeAndPosition[0] == "Wall") {
                WallPosition pos = (WallPosition)Enum.Parse(typeof(WallPosition), typeAndPosition[1], true);
                wallParts.Add(pos, child.gameObject);
            }
        }
    }

    /// <summary>
    /// All eight slots are replaced on every call, even when the chosen prefab matches the current
    /// part. The four flags say whether the door on that side counts as facing this tile.
    /// </summary>
    public void AutoTile(TileType s, TileType sw, TileType w, TileType nw, TileType n, TileType ne, TileType e, TileType se, bool isSDoorFront, bool isWDoorFront, bool isNDoorFront, bool isEDoorFront) {
        // Walls
        // W
        if (w == TileType.CORRIDOR) {
            // A side opens only toward a corridor; any other neighbour closes it, including a door
            // whose flag is false.
            SetWall(WallPosition.W, wallEmpty);
        } else if (w == TileType.DOOR && isWDoorFront) {
            SetWall(WallPosition.W, wallDoor);
        } else {
            SetWall(WallPosition.W, wallClosed);
        }

        // E
        if (e == TileType.CORRIDOR) {
            SetWall(WallPosition.E, wallEmpty);
        } else if (e == TileType.DOOR && isEDoorFront) {
            SetWall(WallPosition.E, wallDoor);
        } else {
            SetWall(WallPosition.E, wallClosed);
        }

        // S
        if (s == TileType.CORRIDOR) {
            SetWall(WallPosition.S, wallEmpty);
        } else if (s == TileType.DOOR && isSDoorFront) {
            SetWall(WallPosition.S, wallDoor);
        } else {
            SetWall(WallPosition.S, wallClosed);
        }

        // N
        if (n == TileType.CORRIDOR) {
            SetWall(WallPosition.N, wallEmpty);
        } else if (n == TileType.DOOR && isNDoorFront) {
            SetWall(WallPosition.N, wallDoor);
        } else {
            SetWall(WallPosition.N, wallClosed);
        }

        // Corners
        // SW
        if (s == TileType.CORRIDOR && w == TileType.CORRIDOR) {
            // The diagonal neighbour is consulted only when both adjacent sides are corridor: a
            // corridor there clears the corner, anything else gives an outside corner. Doors count
            // as closed for corners, whatever the door flags say.
            if (sw == TileType.CORRIDOR) {
                SetCorner(CornerPosition.SW, cornerEmpty);
            } else {
                SetCorner(CornerPosition.SW, cornerOutside);
            }
            
        } else if (s == TileType.CORRIDOR) {
            // With only one side open the corner takes a straight wall piece, but the H or V
            // choice is set per corner: an open south side gives V here at SW and H at SE, and
            // each piece takes its slot's own local rotation in SetCorner.
            SetCorner(CornerPosition.SW, cornerWallV);
        } else if (w == TileType.CORRIDOR) {
            SetCorner(CornerPosition.SW, cornerWallH);
        } else {
            // Both adjacent sides closed give an inside corner.
            SetCorner(CornerPosition.SW, cornerInside);
        }

        // SE
        if (s == TileType.CORRIDOR && e == TileType.CORRIDOR) {
            if (se == TileType.CORRIDOR) {
                SetCorner(CornerPosition.SE, cornerEmpty);
            } else {
                SetCorner(CornerPosition.SE, cornerOutside);
            }
        } else if (s == TileType.CORRIDOR) {
            SetCorner(CornerPosition.SE, cornerWallH);
        } else if (e == TileType.CORRIDOR) {
            SetCorner(CornerPosition.SE, cornerWallV);
        } else {
            SetCorner(CornerPosition.SE, cornerInside);
        }

        // NW
        if (n == TileType.CORRIDOR && w == TileType.CORRIDOR) {
            if (nw == TileType.CORRIDOR) {
                SetCorner(CornerPosition.NW, cornerEmpty);
            } else {
                SetCorner(CornerPosition.NW, cornerOutside);
            }
        } else if (n == TileType.CORRIDOR) {
            SetCorner(CornerPosition.NW, cornerWallH);
        } else if (w == TileType.CORRIDOR) {
            SetCorner(CornerPosition.NW, cornerWallV);
        } else {
            SetCorner(CornerPosition.NW, cornerInside);
        }

        // NE
        if (n == TileType.CORRIDOR && e == TileType.CORRIDOR) {
            if (ne == TileType.CORRIDOR) {
                SetCorner(CornerPosition.NE, cornerEmpty);
            } else {
                SetCorner(CornerPosition.NE, cornerOutside);
            }
        } else if (n == TileType.CORRIDOR) {
            SetCorner(CornerPosition.NE, cornerWallV);
        } else if (e == TileType.CORRIDOR) {
            SetCorner(CornerPosition.NE, cornerWallH);
        } else {
            SetCorner(CornerPosition.NE, cornerInside);
        }
    }

    /// <summary>
    /// The old part's parent, rotation and position are read before it goes back to the pool, so
    /// the new part lands exactly where it was. The new part is renamed to the prefab's name, which
    /// drops the Corner_ form Awake parses, so from here on the dictionary alone tracks the slots.
    /// </summary>
    void SetCorner(CornerPosition cornerPos, GameObject prefab) {
        GameObject oldPart = cornerParts[cornerPos];
        GameObject newPart = ObjectPoolManager.Instance.Get(prefab);
        newPart.transform.SetParent(oldPart.transform.parent);
        newPart.transform.localRotation = oldPart.transform.localRotation;
        newPart.transform.localPosition = oldPart.transform.localPosition;
        newPart.name = prefab.name;
        ObjectPoolManager.Instance.Reset(oldPart);
        // Storing the new part makes the next call swap out the object now in the scene rather
        // than the pooled one.
        cornerParts[cornerPos] = newPart;
    }

    /// <summary>
    /// Same swap as SetCorner, for wall slots; a position missing from wallParts throws before
    /// anything is taken from the pool.
    /// </summary>
    void SetWall(WallPosition wallPos, GameObject prefab) {
        GameObject oldPart = wallParts[wallPos];
        GameObject newPart = ObjectPoolManager.Instance.Get(prefab);
        newPart.transform.SetParent(oldPart.transform.parent);
        newPart.transform.localRotation = oldPart.transform.localRotation;
        newPart.transform.localPosition = oldPart.transform.localPosition;
        newPart.name = prefab.name;
        ObjectPoolManager.Instance.Reset(oldPart);
        wallParts[wallPos] = newPart;

    }
}
