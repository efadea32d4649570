/*
 * Holds the walking logic shared by crew on a ship grid. CalculateCurrentPath turns a destination
 * into a list of pathfinder nodes. A subclass Update moves toward currentStepDestinationRelative
 * and calls AdvanceToNextNode on reaching it. AdvanceToNextNode pops the next node or, once the
 * list is empty, hands control to the subclass's WalkBehaviour. SetTask resets state and path
 * before calling that same hook, so each subclass decides what a new task means.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class CrewMember : MonoBehaviour
{
    /// <summary>
    /// Half a tile on X and Z, added to a node's world position to get the step target;
    /// CrewPatroller.Init uses the same offset at a door.
    /// </summary>
    protected static readonly Vector3 halfTile = new Vector3(0.5f, 0f, 0.5f);

    /// <summary>
    /// Static, so one list is shared by every crew member on every ship; CrewPatroller uses it to
    /// spread patrollers over different rooms.
    /// </summary>
    protected static readonly List<Room> walkingAroundRooms = new List<Room>();

    public CrewPathfinder crewPathfinder;

    protected List<Pathfinding.GraphNode> currentPath;

    /// <summary>
    /// A null state means no plan yet; SetTask resets it so that WalkBehaviour starts over.
    /// </summary>
    protected CrewState? currentState;

    protected Vector3 currentStepDestinationRelative;

    protected Pathfinding.GraphNode currentStepNode;

    protected ParticleSystem glow;

    protected bool isIdling;

    protected Ship ship;

    protected float workerBoost;

    protected bool arrivedAtDestination;

    protected float walkToNextRoomDelay;

    /// <summary>
    /// A crew member's standing spot inside a room is the room centre minus this vector.
    /// </summary>
    public static Vector3 offsetRoomVector = new Vector3(0.4f, 0f, 0.2f);

    public FightRoom CurrentTask { get; protected set; }

    protected void AdvanceToNextNode()
    {
        // Pops the next node and aims at it.
        if (currentPath != null && currentPath.Count > 0)
        {
            currentStepNode = currentPath[0];
            currentStepDestinationRelative = halfTile + ship.GetWorldPosition(new IntVector2(currentStepNode.x, currentStepNode.y)) - ship.transform.position;
            currentPath.RemoveAt(0);
            return;
        }
        // An empty list marks arrival. A null list does not, but WalkBehaviour still runs.
        if (currentPath != null && currentPath.Count == 0)
        {
            arrivedAtDestination = true;
        }
        DetermineNextStep();
    }

    protected bool CalculateCurrentPath(IntVector2 destination)
    {
        if (CurrentTask == null)
        {
            return false;
        }
        IntVector2 pathStartPosition = GetPathStartPosition();
        List<Pathfinding.GraphNode> list = crewPathfinder.Search(pathStartPosition, destination);
        if (list != null)
        {
            // The list is copied, so removing steps does not change the list the pathfinder
            // returned.
            currentPath = new List<Pathfinding.GraphNode>(list);
        }
        else
        {
            return false;
        }
        // The start tile goes first, so the crew member first recentres on its own tile;
        // AdvanceToNextNode then pops it straight away.
        currentPath.Insert(0, crewPathfinder.GetNode(pathStartPosition.x, pathStartPosition.y));
        AdvanceToNextNode();
        return true;
    }

    protected void DetermineNextStep()
    {
        if (ship == null || CurrentTask == null)    
            return;
        WalkBehaviour();
        
    }
    public bool SetDestination(Room destination)
    {
        // Walks to the tile in front of the door, then takes one more step onto the door tile.
        return SetDestination(destination.data.GetDoorFrontPositionInGrid(), destination.data.GetDoorPositionInGrid());
    }

    protected bool SetDestination(IntVector2 destination, IntVector2 inRoomDestination = null)
    {
        if (!CalculateCurrentPath(destination))
        {
            return false;
        }
        // The door step is added only when a path was found.
        if (currentPath != null && inRoomDestination != null)
        {
            currentPath.Add(crewPathfinder.GetNode(inRoomDestination.x, inRoomDestination.y));
        }
        return true;
    }

    public bool IsCurrentlyInRoom()
    {
        Vector3 relativePosition = transform.position - ship.transform.position;
        Vector3 target;
        if (CurrentTask != null)
        {
            target = CurrentTask.Room.Center - offsetRoomVector - ship.transform.position;
        }    
        else
        {
            target = currentStepDestinationRelative;
        }
        // Uses the same 0.01 tolerance that Update uses to end a step.
        return Vector3.Distance(target, relativePosition) < 0.01f;
    }

    public bool IsCurrentlyInRoomAndCanWork()
    {
        if (CurrentTask != null && IsCurrentlyInRoom())
        {
            if(CurrentTask.CanWork)
            {
                return true;
            }
            else
                return false;
        }
        return false;
    }

    public bool SetTask(FightRoom task)
    {
        // The task is set before DetermineNextStep, which returns early for a null task.
        currentState = null;
        currentPath = null;
        CurrentTask = task;
        DetermineNextStep();
        return true;
    }

    public IntVector2 GetPathStartPosition()
    {
        IntVector2 gridPosition = ship.GetGridPosition(transform.position);
        // If the current tile blocks the search, a crew member standing in a room starts from that
        // room's door-front tile instead.
        if (crewPathfinder.IsBlocking(gridPosition))
        {
            Room roomAtPosition = ship.GetRoomAtPosition(transform.position);
            if (roomAtPosition != null)
            {
                gridPosition = roomAtPosition.data.GetDoorFrontPositionInGrid();
            }
        }
        return gridPosition;
    }


    protected void SetGlowColor()
    {
        if (glow == null)
        {
            // Caches the first ParticleSystem child, inactive ones included.
            glow = base.GetComponentsInChildren<ParticleSystem>(true)[0];
        }
        Color color;
        // Blue for the own ship or a scouted friend, red otherwise.
        if (ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend))
        {
            color = Properties.instance.crewGlowBlue;
        }
        else
        {
            color = Properties.instance.crewGlowRed;
        }
        glow.GetComponent<Renderer>().material.color = color;
    }

    public void SetupInitialAssignment()
    {
        if(CurrentTask == null)
            return;
                // Snaps to the standing point and drops the path without changing currentState.
                transform.position = CurrentTask.Room.Center - offsetRoomVector;
                currentStepDestinationRelative = transform.position - ship.transform.position;
                if (currentPath != null)
                {
                    currentPath.Clear();
                }
    }

    protected abstract void WalkBehaviour();

    protected enum CrewState
    {
        WALK_TO_TARGET,
        WAIT_AT_DESTINATION
    }
}
