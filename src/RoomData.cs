using System;

[Serializable]
public class RoomData
{
    /// <summary>
    /// Default DateTime value until a build date is assigned.
    /// </summary>
    public DateTime buildDate = new DateTime();
    public bool buildFinished;
    public bool destroyed;

    public int doorPlacement;

    public int gridX;
    public int gridY;
    public bool justFinished;
    public float resources;

    public string roomId;
    public RoomType roomType;

    public long secondsSinceBuild;
    public long secondsSinceUpgrade;

    public string shipId;
    public DateTime upgradeDate = new DateTime();
    public int upgradeLevel;
    public float health;
    public string heroId;

    [Serializable]
    public class ModuleData
    {
        // Base time
        public DateTime moduleExpirationDate = new DateTime();

        // Stardust
        public DateTime stardustExpirationDate = new DateTime();

        // Factor of bonus
        public float moduleBonusFactor;

        public ModuleData()
        {
        }

        public ModuleData(ModuleData toCopy)
        {
            this.moduleBonusFactor = toCopy.moduleBonusFactor;
            this.moduleExpirationDate = toCopy.moduleExpirationDate;
            this.stardustExpirationDate = toCopy.stardustExpirationDate;
        }
    }

    public ModuleData moduleData;

    public int speedupInSeconds;

    /// <summary>
    /// Copies every field; moduleData gets its own new instance, so editing the copy's module
    /// leaves the source's module unchanged.
    /// </summary>
    public RoomData(RoomData toCopy)
    {
        this.buildDate = toCopy.buildDate;
        this.buildFinished = toCopy.buildFinished;
        this.destroyed = toCopy.destroyed;
        this.doorPlacement = toCopy.doorPlacement;
        this.gridX = toCopy.gridX;
        this.gridY = toCopy.gridY;
        this.justFinished = toCopy.justFinished;
        this.resources = toCopy.resources;
        this.roomId = toCopy.roomId;
        this.roomType = toCopy.roomType;
        this.secondsSinceBuild = toCopy.secondsSinceBuild;
        this.secondsSinceUpgrade = toCopy.secondsSinceUpgrade;
        this.shipId = toCopy.shipId;
        this.upgradeDate = toCopy.upgradeDate;
        this.upgradeLevel = toCopy.upgradeLevel;
        this.health = toCopy.health;
        this.heroId = toCopy.heroId;
        this.speedupInSeconds = toCopy.speedupInSeconds;

        // A null module stays null in the copy.
        if (toCopy.moduleData != null)
        {
            this.moduleData = new ModuleData(toCopy.moduleData);
        }
    }

    public RoomData()
    {
    }

    public override string ToString()
    {
        string output = string.Format("{0}: <{1},{2}>", roomType, gridX, gridY);

        return output;
    }

    /// <summary>
    ///     Gives an array of size RoomType.Size() with the grid coordinates this room occupies.
    /// </summary>
    public IntVector2[] GetGridPositions()
    {
        IntVector2 size = roomType.Size();
        // Cell (x, y) of the room goes to index x * size.y + y, so a 2x3 room puts its cell (1, 2)
        // at index 5 and the array is ordered column by column.
        var positions = new IntVector2[size.x * size.y];

        for (var x = 0; x < size.x; ++x)
        {
            for (var y = 0; y < size.y; ++y)
            {
                positions[x * size.y + y] = new IntVector2(gridX + x, gridY + y);
            }
        }

        return positions;
    }

    /// <summary>
    /// Chooses the wall by comparing doorPlacement with running sums of the room's width and
    /// height, walking clockwise from N.
    /// </summary>
    public Direction GetDoorWall()
    {
        IntVector2 size = roomType.Size();

        // doorPlacement:
        // 0       w-1      w        w+h-1    w+h      2w+h-1   2w+h     2w+2h-3
        // N (x= 0 -> x=w-1)
        //                  E (y= 0 -> y=h-1)
        //                                    S (x=w-1 -> x=0)
        //                                                         W (y=h-1 -> y=0)

        if (doorPlacement < size.x)
        {
            // N wall
            return Direction.N;
        }
        else if (doorPlacement < size.x + size.y)
        {
            // E wall
            return Direction.E;
        }
        else if (doorPlacement < (size.x * 2) + size.y)
        {
            // S wall
            return Direction.S;
        }
        // W wall
        return Direction.W;
    }

    /// <summary>
    /// The stored grid position is the bottom-left corner, and the occupied cells extend toward +x
    /// and +y from it.
    /// </summary>
    public IntVector2 GetBottomLeftCornerPositionOfRoom()
    {
        var result = new IntVector2(gridX, gridY);
        return result;
    }

    public IntVector2 GetDoorPositionInGrid()
    {
        // The door cell is the front cell moved one step back into the room, against the direction
        // of its wall.
        IntVector2 res = GetDoorFrontPositionInGrid();

        switch (GetDoorWall())
        {
            case Direction.N:
                res.y = res.y - 1;
                break;
            case Direction.E:
                res.x = res.x - 1;
                break;
            case Direction.S:
                res.y = res.y + 1;
                break;
            case Direction.W:
                res.x = res.x + 1;
                break;
        }

        return res;
    }

    /// <summary>
    /// Return the coordinate of the door position in front of the room, e.g. where the advisor
    /// or an enemy waits for
    /// </summary>
    /// <returns></returns>
    public IntVector2 GetDoorFrontPositionInGrid()
    {
        IntVector2 size = roomType.Size();
        switch (GetDoorWall())
        {
            // This is the N wall orientation so [x] changes
            case Direction.N:
                // A north door at placement 2 on a room at (4, 6) of height 3 gives (6, 9), the
                // cell just above the top row.
                return new IntVector2(gridX + doorPlacement, gridY + size.y);

            // This is the W wall orientation  so [y] changes
            case Direction.W:
                // The y coordinate is derived from how far the placement runs past the start of
                // the W range, one column left of the room.
                return new IntVector2(
                    gridX - 1,
                    gridY - 1 + (doorPlacement - (size.x * 2 + size.y - 1)));

            // This is the S wall orientation so [x] changes
            case Direction.S:
                // The x coordinate counts down from the east end as the placement grows along the
                // S wall.
                return new IntVector2(
                    gridX + size.x - (doorPlacement - (size.x + size.y - 1)),
                    gridY - 1);
        }

        // This is the E wall orientation so [y] changes
        return new IntVector2(
            gridX + size.x,
            gridY + size.y - (doorPlacement - (size.x - 1)));
    }
}
