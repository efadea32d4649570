/*
 * Drives one hero crew member on a ship. Init places it in the room its Hero is assigned to,
 * claims that FightRoom and takes a pooled world-space floater from the common UI. Each frame
 * Update refreshes the floater's portrait, position and visibility, then moves the hero according
 * to its CrewState: it either steps along the path inherited from CrewMember or charges its task
 * while waiting. While walking, the task gets a scaled precharge. While waiting in a workable
 * ability room during a started fight, it gets full-rate charge. The floater glow or the weapon
 * icon shows which of the two is happening.
 */
using UnityEngine;
using UnityEngine.UI;

public class CrewHero : CrewMember
{
	public Sprite Icon { get; private set; }

	public Hero Hero { get; private set; }

	public GameObject WorldFloater { get; private set; }

    /// <summary>
    /// Prefab taken from the object pool in Init; the instance is kept in WorldFloater and
    /// destroyed together with this component.
    /// </summary>
    public GameObject worldFloaterPrefab;

    /// <summary>
    /// Init clears this, so the first UpdateHeroFloaterPosition call after a new hero writes the
    /// portrait and rarity badges again.
    /// </summary>
    public bool floaterSpriteLoaded = false;
    /// <summary>
    /// Glow and icon are toggled as a pair: the glow marks a hero working its room during a fight,
    /// and the weapon icon marks a hero on the move.
    /// </summary>
    private Image floaterGlow;
    private Image floaterIcon;

    public void Init(Ship parentShip, CrewPathfinder crewPathfinderIn, Hero hero)
	{
        floaterSpriteLoaded = false;
        Hero = hero;
		ship = parentShip;
		crewPathfinder = crewPathfinderIn;
		name = "Crew_" + hero.GetSkinName();
		// The friendly variant of the small image is used for the own ship and when scouting a
		// friend, which is the same test SetGlowColor uses to pick blue over red.
		Icon = hero.GetHeroType().GetSmallImage(ship.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend));
		workerBoost = 1f;
		Room assignedRoom = Hero.GetAssignedRoom();
		// Without an assigned room the hero gets no task and no floater, and currentState is never
		// set, so Update returns at once.
		if (assignedRoom == null)
		{
            Debug.Log("R IS NULL!!");
			CurrentTask = null;
			return;
		}
        // Snapping to the room first makes the path search inside SetTask start from this room;
        // SetTask then clears the state again, and WalkBehaviour starts a walk toward the room
        // door.
        RepositionHeroInAbilityRoom();
        SetTask(assignedRoom.FightRoom);
		// The room records its hero before UpdateExternalInfluence, so the refresh already sees
		// it.
		assignedRoom.FightRoom.crewHero = this;
		assignedRoom.FightRoom.UpdateExternalInfluence();
        WorldFloater = ObjectPoolManager.Instance.Get(worldFloaterPrefab);
        WorldFloater.name = "World Floater Hero (" + Hero.GetSkinName() + ")";
        CommonUi.Instance.AddWorldFloater(WorldFloater);
        // As first sibling, the floater draws beneath the other floaters of the common UI.
        WorldFloater.transform.SetAsFirstSibling();
        floaterIcon = WorldFloater.transform.Find("Container/Icon").GetComponent<Image>();
        floaterIcon.sprite = hero.GetHeroType().GetWeaponTypeImage();
        floaterGlow = WorldFloater.transform.Find("Glow").GetComponent<Image>();
        floaterGlow.color = hero.GetRoomType().GetColor();
        // Both markers start hidden; Update turns one of them on once the hero walks or works.
        floaterGlow.gameObject.SetActive(false);
        floaterIcon.gameObject.SetActive(false);
        floaterGlow.transform.SetAsFirstSibling();
        // Passing false loads the portrait and sets visibility without moving the floater; Update
        // places it every frame.
        UpdateHeroFloaterPosition(false);
        WorldFloater.SetActive(true);
	}

    internal void OnDestroy()
    {
        if (WorldFloater != null)
            Destroy(WorldFloater);
    }


    public void RepositionHeroInAbilityRoom ()
	{
        Room assignedRoom = Hero.GetAssignedRoom();
            if (assignedRoom == null)
            {
                Debug.Log("R IS NULL!!");
                CurrentTask = null;
                return;
            }
            // Parenting to the room keeps the hero moving with it, and the position is the same
            // standing point the settle block in Update aims for.
            transform.parent = assignedRoom.transform;
            transform.position = assignedRoom.Center - offsetRoomVector;
            // The target is kept relative to the ship, so the step stays correct if the ship
            // transform moves.
            currentStepDestinationRelative = base.transform.position - ship.transform.position;
            if (currentPath != null)
            {
                currentPath.Clear();
            }
            // Marked as arrived and waiting, so Update runs the settle block instead of walking.
            currentState = CrewState.WAIT_AT_DESTINATION;
            arrivedAtDestination = true;
	}

	public GameObject getWorldFloater()
	{
		return WorldFloater;
	}


    public void UpdateHeroFloaterPosition(bool worldPosition)
	{
        if (WorldFloater == null)
            return;
        
        // Portrait and rarity badges are written only once per Init, which skips the Find lookups
        // afterwards.
        if (!floaterSpriteLoaded)
        {
            WorldFloater.transform.Find("Container/Mask/Portrait").GetComponent<Image>().sprite = Icon;
            WorldFloater.transform.Find("Container/Elite").gameObject.SetActive(Hero != null && Hero.GetHeroType().GetRarityType() == global::Hero.HeroRarityType.ELITE);
            WorldFloater.transform.Find("Container/Legendary").gameObject.SetActive(Hero != null && Hero.GetHeroType().GetRarityType() == global::Hero.HeroRarityType.LEGENDARY);
            floaterSpriteLoaded = true;
        }


        // The floater sits 0.6 units above the hero, and its position is written only when it
        // differs.
        if (worldPosition && WorldFloater.transform.position != transform.position + new Vector3(0f, 0.6f, 0f))
        {
            WorldFloater.transform.position = transform.position + new Vector3(0f, 0.6f, 0f);
        }

        // Outside the build, fight and scout scenes, and while a scene is loading, the floater is
        // hidden.
        if(SceneController.Instance.CurrentScene == Scene.BUILD || SceneController.Instance.CurrentScene == Scene.FIGHT || SceneController.Instance.CurrentScene == Scene.SCOUT)
        {
            if(!SceneController.Instance.LoadingScene)
            {
                // While a fight animation plays, only enemy heroes keep their floater, and only
                // before the fight starts; otherwise the floater shows whenever nothing is
                // animating.
                bool active = FightController.Instance != null && !FightController.Instance.FightStarted && Hero != null && !Hero.GetAssignedRoom().ParentShip.isPlayer;
                WorldFloater.SetActive(!FightController.currentlyAnimating || active);
            }
            else if(WorldFloater.activeSelf)
            {
                WorldFloater.SetActive(false);
            }
        }
        else if(WorldFloater.activeSelf)
        {
            WorldFloater.SetActive(false);
        }

        
	}


    internal void Update()
    {
        // No state means no task plan was set up, so the floater is hidden and nothing moves.
        if(!currentState.HasValue)
        {
            if(WorldFloater != null && WorldFloater.activeSelf)
                WorldFloater.SetActive(false);
            return;
        }

        UpdateHeroFloaterPosition(true);

        switch (currentState)
        {
            case CrewState.WALK_TO_TARGET:
                // Moves toward the current step on the XZ plane at workerBoost units per second,
                // clamped to the remaining distance so it cannot overshoot. With workerBoost 1,
                // deltaTime 0.02 and 0.3 left, the hero moves 0.02 units.
                Vector3 relativePosition = transform.position - ship.transform.position;
                // In the build scene the hero does not walk; each frame it just advances to the
                // next node until the path runs out.
                if (Vector3.Distance(currentStepDestinationRelative, relativePosition) >= 0.01f && SceneController.Instance.CurrentScene != Scene.BUILD)
                {
                    arrivedAtDestination = false;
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
                // While walking, the task precharges at workerBoost times crewPrechargeRate per
                // second. This needs CurrentTask to be set whenever the hero walks.
                CurrentTask.AddCharge(Time.deltaTime*workerBoost * GameSettingsManager.Instance.GameSettings.fightSettings.crewPrechargeRate);
                // Walking swaps the glow back to the weapon icon.
                if (floaterGlow != null && floaterGlow.gameObject.activeSelf)
                {
                    floaterGlow.gameObject.SetActive(false);
                    floaterIcon.gameObject.SetActive(true);
                }
                break;
            case CrewState.WAIT_AT_DESTINATION:
                // The delay only matters in the build scene; in other scenes the else branch runs
                // every frame.
                walkToNextRoomDelay -= Time.deltaTime;
                if (walkToNextRoomDelay <= 0f && SceneController.Instance.CurrentScene == Scene.BUILD)
                {
                    WalkBehaviour();
                }
                else
                {
                    // Full-rate charging happens only in the fight scene, once the fight has
                    // started and the task is a workable ability room.
                    if (SceneController.Instance.CurrentScene == Scene.FIGHT && CurrentTask != null && CurrentTask.CanWork && CurrentTask.Room.data.roomType.IsAbility() && FightController.Instance != null && FightController.Instance.FightStarted)
                    {
                        // Shows the target crosshair again if the room is not destroyed and the
                        // crosshair has been hidden.
                        if(CurrentTask.Room.TargetCrosshair != null && !CurrentTask.Room.TargetCrosshair.activeSelf && !CurrentTask.Room.FightRoom.IsDestroyed && SceneController.Instance.CurrentScene == Scene.FIGHT)
                        {
                            Debug.Log("The crosshair is being set active again!");
                            CurrentTask.Room.TargetCrosshair.SetActive(true);
                        }
                        CurrentTask.AddCharge(Time.deltaTime*workerBoost);
                        if (isIdling)
                        {
                            isIdling = false;
                        }
                    }
                    if (!isIdling)
                    {
                        isIdling = true;
                    }
                }
                // The glow replaces the icon whenever the task can work in the fight scene, even
                // before the fight starts.
                if (CurrentTask != null && CurrentTask.CanWork && floaterGlow != null && !floaterGlow.gameObject.activeSelf && SceneController.Instance.CurrentScene == Scene.FIGHT)
                {
                    floaterGlow.gameObject.SetActive(true);
                    floaterIcon.gameObject.SetActive(false);
                }
                break;
        }

        // After arriving, the hero is reparented to its task room and slides to the room's
        // standing point, using the same clamped speed as the path steps.
        if (CurrentTask != null && arrivedAtDestination)
        {
            
                transform.parent = CurrentTask.Room.transform;
                Vector3 relativePosition = transform.position - ship.transform.position;
                Vector3 target = CurrentTask.Room.Center - offsetRoomVector - ship.transform.position;
                if (Vector3.Distance(target, relativePosition) >= 0.01f)
                {
                    Vector3 vector = target - relativePosition;
                    vector.Normalize();
                    vector *= Time.deltaTime * workerBoost;
                    vector = Vector3.ClampMagnitude(vector, Vector3.Distance(target, relativePosition));
                    transform.position = ship.transform.position + new Vector3(relativePosition.x + vector.x, relativePosition.y, relativePosition.z + vector.z);
                    transform.LookAt(ship.transform.position + target);
                }
        }
        
    }

    /// <summary>
    /// A null state starts the walk to the task room door, the end of a walk switches to waiting,
    /// and further calls while waiting only mark idling.
    /// </summary>
    protected override void WalkBehaviour()
    {
        switch (currentState)
        {
            case null:
                SetDestination(CurrentTask.Room);
                currentState = CrewState.WALK_TO_TARGET;
                isIdling = false;
                break;
            case CrewState.WALK_TO_TARGET:
                currentState = CrewState.WAIT_AT_DESTINATION;
                isIdling = false;
                break;
            case CrewState.WAIT_AT_DESTINATION:
                isIdling = true;
                break;
        }
    }

    public float GetTimeUntilArrivedAtTarget()
    {
        // Returns zero for anyone not walking, including a hero already waiting in its room.
        if (currentState != CrewState.WALK_TO_TARGET)
            return 0;
        float dist = 0;
        Vector3 relativePosition = transform.position - ship.transform.position;
        dist += Vector3.Distance(currentStepDestinationRelative, relativePosition);
        // Adds the rest of the current step, then the gap from each remaining node to the one
        // before it, starting from currentStepNode.
        for (int i = 0; i < currentPath.Count; ++i)
        {
            Pathfinding.GraphNode prev = (i == 0 ? currentStepNode : currentPath[i - 1]);
            dist += Vector2.Distance(currentPath[i].pos, prev.pos);
        }
        // Dividing by workerBoost turns distance into seconds, because Update moves workerBoost
        // units per second. For example, 0.5 to the current step plus two links of 1 gives 2.5
        // seconds at boost 1.
        return dist / workerBoost;
    }
}
