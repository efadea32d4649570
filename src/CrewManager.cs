/*
 * Keeps one ship's ability rooms grouped by room type and moves CrewHero instances between them.
 * Init must run first: it builds the abilities list and the rooms table and takes the ship's
 * CrewPathfinder. The assign methods find the nearest room of a type through that pathfinder and
 * pass it to AssignToRoom. AssignToRoom keeps each FightRoom to one hero and each hero to one
 * room, starts the walk and writes a combat log entry.
 */
using System.Collections.Generic;
using UnityEngine;

public class CrewManager : MonoBehaviour
{
    /// <summary>
    /// Holds ability room types in order of their first appearance in ship.Rooms; AssignAnyToType
    /// reorders it.
    /// </summary>
    private List<RoomType> abilities;

    private CrewPathfinder crewPathfinder;

    /// <summary>
    /// One array per ability type, filled in Init and not changed afterwards; looking up a type
    /// with no ability rooms throws.
    /// </summary>
    private Dictionary<RoomType, FightRoom[]> rooms;

    public void Init(Ship ship)
    {
        Dictionary<RoomType, List<FightRoom>> dictionary = new Dictionary<RoomType, List<FightRoom>>();
        abilities = new List<RoomType>();
        foreach (Room current in ship.Rooms)
        {
            if (!current.data.roomType.IsAbility())
            {
                continue;
            }
            // A type is added to abilities only once, when its first room is seen.
            if (!dictionary.ContainsKey(current.data.roomType))
            {
                dictionary.Add(current.data.roomType, new List<FightRoom>());
                abilities.Add(current.data.roomType);
            }
            dictionary[current.data.roomType].Add(current.FightRoom);
        }
        rooms = new Dictionary<RoomType, FightRoom[]>();
        // The lists become fixed arrays used by the counting methods.
        using (Dictionary<RoomType, List<FightRoom>>.KeyCollection.Enumerator enumerator2 = dictionary.Keys.GetEnumerator())
        {
            while (enumerator2.MoveNext())
            {
                RoomType current2 = enumerator2.Current;
                rooms[current2] = dictionary[current2].ToArray();
            }
        }
        crewPathfinder = ship.FightShip.CrewPathfinder;
    }

    /// <summary>
    /// Takes the hero from the first occupied room of any other ability type, in abilities order,
    /// and sends it to the target type. It returns false as soon as that one move fails, without
    /// trying another hero, and also when no other type has a hero.
    /// </summary>
    public bool AssignAnyToType(RoomType to)
    {
        for (int i = 0; i < abilities.Count; i++)
        {
            RoomType roomType = abilities[i];
            if (roomType == to)
            {
                continue;
            }
            FightRoom[] array = rooms[roomType];
            for (int j = 0; j < array.Length; j++)
            {
                if(array[j].crewHero == null)
                    continue;
                CrewHero crewHero = array[j].crewHero;
                if(!AssignMemberToType(crewHero, to))
                    return false;
                // Moving the target type to the end means later calls search its rooms last, so a
                // hero just sent there is the last to be pulled away.
                abilities.Remove(to);
                abilities.Add(to);
                return true;
            }
        }
        return false;
    }

    public bool AssignMemberToType(CrewHero cm, RoomType to)
    {
        // A hero already in a non-destroyed room of that type counts as done and is not moved.
        if (cm.CurrentTask != null && cm.CurrentTask.Room.data.roomType == to && !cm.CurrentTask.IsDestroyed)
        {
            return true;
        }
        // Key is the closest room of the type and Value is the path to it; a null Key means no
        // room was found.
        Room roomOrZero = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), to, true).Key;
        if (roomOrZero != null)
        {
            AssignToRoom(cm, roomOrZero.FightRoom);
            return true;
        }
        return false;
    }

    public bool AssignToClosest(CrewHero cm)
    {
        Room roomOrZero = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), cm.Hero.GetRoomType(), true).Key;
        if (roomOrZero != null)
        {
            AssignToRoom(cm, roomOrZero.FightRoom);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the path length in nodes to the closest room of the hero's own type. When no path is
    /// found it falls back to half of longestWalkDistanceToCheck, so a setting of 20 gives 10.
    /// </summary>
    public int GetDistanceAwayFromClosestRoom(CrewHero cm)
    {
        List<Pathfinding.GraphNode> path = crewPathfinder.GetClosestRoomOfType(cm.GetPathStartPosition(), cm.Hero.GetRoomType(), true).Value;
        if (path != null)
        {
            return path.Count;
        }
        return GameSettingsManager.Instance.GameSettings.nightmareAiSettings.longestWalkDistanceToCheck/2;
    }

    public void AssignToRoom(CrewHero cm, FightRoom fr)
    {
        // An occupied room is refused with a player message and an exception, so callers must free
        // the room first.
        if (fr.crewHero != null)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Assign_Crew_ToRoom"));
            throw new TitanException(string.Format("Trying to assign to already occupied room, crew :{0}, current task : {1},  new task : {2}", new object[]
            {
                cm.name,
                cm.CurrentTask,
                fr.Room.data
            }), -1);
        }
        // The old room is released before the new one is claimed, so the hero never holds two
        // rooms.
        if (cm.CurrentTask != null)
        {
            cm.CurrentTask.crewHero = null;
        }
        fr.crewHero = cm;
        fr.UpdateExternalInfluence();
        // SetTask clears the hero's state and path, and its WalkBehaviour then starts the walk to
        // the new room.
        cm.SetTask(fr);
        if(CombatLog.Instance == null)
        {
            Debug.Log("No combat log, should not happen");
            return;
        }
        // The entry text is the skin name, a '>' and the room id.
        CombatLog.Instance.Log(CombatLog.EventType.ASSIGN, cm.CurrentTask.Room.ParentShip.isPlayer, cm.Hero.GetSkinName() + ">" + fr.Room.data.roomId);

    }

    public int GetNbAssigned(RoomType type)
    {
        int num = 0;
        foreach (FightRoom fightRoom in rooms[type])
        {
            if (fightRoom.crewHero != null)
            {
                num++;
            }
        }
        return num;
    }

    private int GetTotalNbSlots(RoomType type)
    {
        return rooms[type].Length;
    }

    private int GetNbDestroyed(RoomType type)
    {
        int num = 0;
        foreach (FightRoom fightRoom in rooms[type])
        {
            // Either flag counts a room as destroyed.
            if (fightRoom.IsDestroyed || fightRoom.Room.data.destroyed)
            {
                num++;
            }
        }
        return num;
    }

    /// <summary>
    /// Frees the current room and clears the task, then sends the hero to the closest room of its
    /// own type. If none is found, it returns false and the hero is left without a task.
    /// </summary>
    public bool Reassign(CrewHero cm)
    {
        if (cm.CurrentTask != null)
        {
            cm.CurrentTask.crewHero = null;
        }
        cm.SetTask(null);
        return AssignToClosest(cm);
    }
}
