/*
 * Drives a patroller that wanders a ship between random rooms. Init builds its rig and colour,
 * places it at a random room's door and leaves it waiting. In the build scene WalkBehaviour
 * alternates between waiting a random 2.5 to 7 seconds and walking to another room. In other
 * scenes it only switches between Operate and Idle animations, depending on whether its room can
 * be worked. The shared walkingAroundRooms list steers patrollers away from module rooms already
 * claimed.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class CrewPatroller : CrewMember
{
    protected Animator animator;

    public void Init(Ship parentShip, CrewPathfinder crewPathfinderIn, int skinIndex)
	{
		ship = parentShip;
		crewPathfinder = crewPathfinderIn;
		string text;
        
		// Blue or red selects the material variant, matching the choice SetGlowColor makes.
		if (ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend))
		{
			text = "Blue";
		}
		else
        {
			text = "Red";
        }
		// The rig comes from the pool and is parented and centred on this object.
		GameObject gameObject = ObjectPoolManager.Instance.Get(ResourceLoader.Instance.Load<GameObject>(string.Format("Characters/Prefabs/Worker_{0}_Rig", "Male")));
		gameObject.transform.SetParent(base.transform);
		gameObject.transform.localPosition = Vector3.zero;
		// For example, skin 2 on the own ship loads "Characters/Materials/patroller2_Blue_mat".
		string path = string.Format("Characters/Materials/patroller{0}_{1}_mat", skinIndex, text);
		Material material = ResourceLoader.Instance.Load<Material>(path);
		base.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial = material;
        
		SetGlowColor();
		// The first wander waits 1 to 3 seconds.
		walkToNextRoomDelay = Random.Range(1f, 3f);
		workerBoost = 1f;
		animator = GetComponentsInChildren<Animator>(true)[0];
		// A random start point in the animation keeps patrollers from moving in step.
		animator.Play(0, -1, Random.value);
		int num = Random.Range(0, ship.Rooms.Length - 1);
		Room room = ship.Rooms[num];
		if (room == null)
		{
			CurrentTask = null;
			return;
		}
		transform.parent = room.transform;
		Vector3 worldPosition = ship.GetWorldPosition(room.data.GetDoorPositionInGrid());
		// Stands on the door tile centre; SetTask then sets the state to waiting through
		// WalkBehaviour.
		transform.position = worldPosition + new Vector3(0.5f, 0f, 0.5f);
		SetTask(room.FightRoom);
		room.FightRoom.UpdateExternalInfluence();
	}

    internal void Update()
    {
        if (currentState.HasValue)
        {
            switch (currentState)
            {
                case CrewState.WALK_TO_TARGET:
                    {
                        Vector3 relativePosition = transform.position - ship.transform.position;
                        // Uses the same clamped step rule as CrewHero.Update, but walks in every
                        // scene.
                        if (Vector3.Distance(currentStepDestinationRelative, relativePosition) >= 0.01f)
                        {
                            Vector3 vector = currentStepDestinationRelative - relativePosition;
                            vector.Normalize();
                            vector *= Time.deltaTime * workerBoost;
                            vector = Vector3.ClampMagnitude(vector, Vector3.Distance(currentStepDestinationRelative, relativePosition));
                            transform.position = ship.transform.position + new Vector3(relativePosition.x + vector.x, relativePosition.y, relativePosition.z + vector.z);
                            transform.LookAt(ship.transform.position + currentStepDestinationRelative);
                        }
                        else
                        {
                            AdvanceToNextNode();
                        }
                        break;
                    }
                case CrewState.WAIT_AT_DESTINATION:
                    {
                        walkToNextRoomDelay -= Time.deltaTime;
                        // Wandering happens only in the build scene.
                        if (walkToNextRoomDelay <= 0f && SceneController.Instance.CurrentScene == Scene.BUILD)
                        {
                            WalkBehaviour();
                        }
                        else
                        {
                            // Triggers fire only when something changes. Operate fires when the
                            // room is a workable, uncharged ability room and the patroller was
                            // idle; Idle fires when any of those stops holding.
                            if (CurrentTask.CanWork && !CurrentTask.IsCharged && CurrentTask.Room.data.roomType.IsAbility() && isIdling)
                            {
                                isIdling = false;
                                animator.SetTrigger("Operate");
                            }
                            else if (!isIdling && !(CurrentTask.CanWork && !CurrentTask.IsCharged && CurrentTask.Room.data.roomType.IsAbility()))
                            {
                                isIdling = true;
                                animator.SetTrigger("Idle");
                            }
                        }
                        break;
                    }
            }
        }
        else
        {
            // With no state, the patroller picks a random room and waits there.
            Room room;
            int num2 = Random.Range(0, ship.Rooms.Length - 1);
            room = ship.Rooms[num2];
            SetTask(room.FightRoom);
            currentState = CrewState.WAIT_AT_DESTINATION;
            isIdling = false;
        }
    }

    internal void OnDisable()
	{
		// Puts the animator back to Idle when disabled mid-walk in the build scene, and OnEnable
		// restarts Walk.
		if (SceneController.Instance.CurrentScene == Scene.BUILD && currentState == CrewState.WALK_TO_TARGET)
        {
			animator.SetTrigger("Idle");
        }
	}

	internal void OnEnable()
	{
		if (SceneController.Instance.CurrentScene == Scene.BUILD && currentState == CrewState.WALK_TO_TARGET)
		{
			animator.SetTrigger("Walk");
		}
	}

	protected override void WalkBehaviour()
	{
		switch (currentState)
		{
			case null:
				currentState = CrewState.WAIT_AT_DESTINATION;
				break;
			case CrewState.WALK_TO_TARGET:
				// Arriving starts a fresh random wait.
				walkToNextRoomDelay = Random.Range(2.5f, 7f);
				currentState = CrewState.WAIT_AT_DESTINATION;
				isIdling = true;
				animator.SetTrigger("Idle");
				break;
			case CrewState.WAIT_AT_DESTINATION:
				{
					Room room;
					int num = 0;
					// Redraws at most five times (six draws in total) while the pick is a module
					// room already listed in walkingAroundRooms; after that the last pick is kept.
					do
					{
						int num2 = Random.Range(0, ship.Rooms.Length - 1);
						room = ship.Rooms[num2];
					}
					while (num++ < 5 && CrewMember.walkingAroundRooms.Contains(room) && room.data.roomType.GetCategory() == RoomCategory.MODULE);
					// Releases the room it stands in and claims the target, so other patrollers
					// avoid it.
					CrewMember.walkingAroundRooms.Remove(ship.GetRoomAtPosition(transform.position));
					CrewMember.walkingAroundRooms.Add(room);
					// CurrentTask is set directly instead of through SetTask, which would reset
					// the state and path.
					CurrentTask = room.FightRoom;
					SetDestination(room);
					currentState = CrewState.WALK_TO_TARGET;
					isIdling = false;
					animator.SetTrigger("Walk");
					break;
				}
		}
	}
}
