/*
 * Sets a ship up for battle and takes it down again. Init places the ship along the z axis and
 * refreshes corridor and crew pathfinding. It then spawns a CrewHero for each non-null active
 * hero, gives the crew to a CrewManager, adds a basic shield when the ship has a SHIELD room,
 * applies module bonuses and pre-charges rooms. An enemy ship copies the player ship's
 * ChargeTimeBeforeBattleStart, so the player ship's value has to be set first to mean anything.
 * OnDisable destroys crew and shield and hides weapon models, and the weapon-effect lookups go
 * through the Canons dictionary keyed by room type.
 */
using ExtensionMethods;
using Pathfinding;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


[RequireComponent(typeof(Ship))]
public class FightShip : MonoBehaviour
{
  public Shield ActiveShield { get; private set; }
  public Shield BasicShield { get; private set; }
  public CrewManager CrewManager { get; private set; }
  public CrewPathfinder CrewPathfinder { get; private set; }
  public CrewHero[] Crew { get; set; }
  /// <summary>
  /// Looked up with GetComponent on every access, so it is null when no FightAi component is
  /// attached; OnDisable checks for that.
  /// </summary>
  public FightAi FightAi { get { return GetComponent<FightAi>(); } }

  public GameObject basicShieldPrefab;
  public Material weaponMaterialBlue;
  public Material weaponMaterialRed;

  private int aiAmmoLeft = 0;

  /// <summary>
  /// ActiveShield is only assigned by Init when the ship has a SHIELD room, so these two getters
  /// need such a room and a finished Init.
  /// </summary>
  public float CurrentCharge { get { return ActiveShield.CurrentShieldHps; } }
  public float ShieldPercent
  {
    get
    {
      return ActiveShield.CurrentRatio;
    }
  }
  /// <summary>
  /// Stays float.MaxValue on a player ship with no crewed ability room; an enemy then copies
  /// MaxValue, and its crewed ability rooms start fully charged because min(1, MaxValue /
  /// ChargeTime) is 1.
  /// </summary>
  public float ChargeTimeBeforeBattleStart { get; private set; }
  public bool AllUseableAbilitiesDestroyed { get; set; }
  public Dictionary<RoomType, CanonController> Canons { get; set; }

  /// <summary>
  /// Scales the rounded average floor depth of both ships into the gap between them.
  /// </summary>
  public float shipDistanceDuringBattle = 1.1f;
  private Ship ship = null;
  public Ship Ship
  {
    get
    {
      // Lazy cache; the first use of this property also fills the private field that later code
      // such as Init and GetClosestValid reads directly.
      if (ship == null)
        ship = GetComponent<Ship>();
      return ship;
    }
  }

  public void PositionShipForBattle()
  {
    if (SceneController.Instance.CurrentScene == Scene.FIGHT)
    {
      float shipZ = this.Ship.FloorBounds.size.z;
      float otherShipZ = this.Ship.otherShip.FloorBounds.size.z;
      // Example: floor depths of 10 and 13 average 11.5, which rounds to 12; 1.1 × 12 × 0.5 = 6.6
      // rounds to 7, so the player sits at z = 7 and the enemy at z = -7.
      float commonPartOfBothShips = Mathf.Round((shipZ + otherShipZ) / 2.0f);
      transform.position = new Vector3(
        0,
        0,
        Mathf.Round(shipDistanceDuringBattle * commonPartOfBothShips * (this.Ship.isPlayer ? 0.5f : -0.5f))
      );
    }
    else
    {
      // Outside the FIGHT scene the ship is simply placed at the origin.
      transform.position = Vector3.zero;
    }

    transform.rotation = Quaternion.identity;
  }

  private delegate bool ValidateDelegate(Room r);



  public void Init()
  {
    PositionShipForBattle();

    // The corridor graph is refreshed and corridors rebuilt before the crew pathfinder is built on
    // the same ship.
    Ship.CorridorPathfinder.MustUpdate();
    Ship.UpdateCorridors(false);

    // The private ship field is already filled here by the Ship property calls above.
    CrewPathfinder = new CrewPathfinder(ship);
    CrewPathfinder.MustUpdate();
    List<CrewHero> crewHeroList = new List<CrewHero>();

    List<Hero> PlayerCrew = Ship.GetActiveHeroes();
    for (int i = 0; i < PlayerCrew.Count; i++)
    {
      Hero hero = PlayerCrew[i];

      // Null hero entries are logged and skipped, so Crew can be shorter than the active hero
      // list.
      if (hero == null)
      {
        Debug.LogWarning("Player data contains empty activeHeroes data");
        continue;
      }

      CrewHero crewHero = Instantiate(Properties.instance.crewHero.gameObject).GetComponent<CrewHero>();                       //Instantiate crewHeroes
      crewHero.Init(Ship, CrewPathfinder, hero);
      crewHero.enabled = false;
      crewHeroList.Add(crewHero);

      // A hero whose assigned room belongs to the other side's ship aborts initialisation.
      if (crewHero.Hero.GetAssignedRoom() != null && ship.isPlayer != crewHero.Hero.GetAssignedRoom().ParentShip.isPlayer)
        throw new TitanException("Error wrong crew on ship");
    }

    this.Crew = crewHeroList.ToArray();
    // CrewManager is created only after Crew is filled, because CheckCrewAssignmemnt walks Crew
    // and calls Reassign on the manager.
    this.CrewManager = gameObject.AddComponent<CrewManager>();
    this.CrewManager.Init(this.Ship);
    this.CheckCrewAssignmemnt();

    bool canHaveBasicShield = false;
    // A single SHIELD room is enough to give the ship a basic shield.
    foreach (Room r in Ship.Rooms)
    {
      if (r.data.roomType == RoomType.SHIELD)
      {
        canHaveBasicShield = true;
      }
    }

    if (canHaveBasicShield)
    {
      GameObject basicShieldObject = (GameObject)GameObject.Instantiate(basicShieldPrefab);
      // The prefab's own position is shifted by the ship's position before parenting, so the
      // shield keeps its prefab offset relative to the ship.
      basicShieldObject.transform.position += transform.position;
      basicShieldObject.transform.parent = transform;
      BasicShield = basicShieldObject.GetComponent<Shield>();
      BasicShield.Init(ship, Shield.ShieldType.BASIC);
      ActiveShield = BasicShield;
    }

    AllUseableAbilitiesDestroyed = false;
    // Module bonuses are applied before charge times are computed.
    SetAllModuleBonuses();
    SetChargeTime();

    // enable weapon models
    foreach (GameObject weaponModel in ship.WeaponsL)
      weaponModel.SetActive(true);

    foreach (GameObject weaponModel in ship.WeaponsR)
      weaponModel.SetActive(true);

    foreach (GameObject weaponModel in ship.WeaponsC)
      weaponModel.SetActive(true);
  }

  /// <summary>
  /// On a player ship, the start time is the shortest ChargeTime among ability rooms with a crew
  /// hero. Each such room is pre-charged to min(1, start / ChargeTime): with charge times 4 and 10,
  /// start is 4 and the charges are 1.0 and 0.4. Only the first TURRET room gets 0.9 and any later
  /// ones get 0, whether or not they are crewed. All other rooms start at 0.
  /// </summary>
  public void SetChargeTime()
  {
    Room[] rooms = Ship.Rooms;
    if (ship.isPlayer)
    {
      ChargeTimeBeforeBattleStart = float.MaxValue;
      for (int i = 0; i < rooms.Length; i++)
      {
        if (!rooms[i].data.roomType.IsAbility() || rooms[i].FightRoom.crewHero == null) continue;
        ChargeTimeBeforeBattleStart = Mathf.Min(ChargeTimeBeforeBattleStart, rooms[i].FightRoom.ChargeTime);
      }
    }
    else
    { // Is enemy ship
      // The enemy reuses the player's start time, so both ships pre-charge by the same elapsed
      // time.
      ChargeTimeBeforeBattleStart = ship.otherShip.FightShip.ChargeTimeBeforeBattleStart;
    }

    bool turretCharged = false;
    //Reset charge
    for (int i = 0; i < rooms.Length; i++)
    {
      if (rooms[i].data.roomType == RoomType.TURRET)
      {
        rooms[i].FightRoom.Charge = turretCharged ? 0.0f : 0.9f;
        turretCharged = true;
      }
      else if (!rooms[i].data.roomType.IsAbility() || rooms[i].FightRoom.crewHero == null)
      {
        rooms[i].FightRoom.Charge = 0.0f;
      }
      else
        rooms[i].FightRoom.Charge = Mathf.Min(1.0f, ChargeTimeBeforeBattleStart / rooms[i].FightRoom.ChargeTime);
    }
  }

  /// <summary>
  /// Only the basic shield is destroyed here.
  /// </summary>
  public void DestroyShields()
  {
    if (BasicShield != null)
      Destroy(BasicShield.gameObject);
  }

  private void SetAllModuleBonuses()
  {
    Room[] rooms = Ship.Rooms;
    // Only rooms in the MODULE category get bonuses.
    for (int i = 0; i < rooms.Length; i++) // set bonuses
    {
      if (rooms[i].data.roomType.GetCategory() == RoomCategory.MODULE)
      {
        rooms[i].SetModuleBonuses();
      }
    }
  }

  /// <summary>
  /// Crew members with no task, or whose task is destroyed, are reassigned first; every member then
  /// runs its initial assignment setup.
  /// </summary>
  public void CheckCrewAssignmemnt()
  {
    foreach (CrewHero ch in Crew)
    {
      if (ch.CurrentTask == null || ch.CurrentTask.IsDestroyed)
      {//If not assigned to some room. room destroyed
        this.CrewManager.Reassign(ch);
      }
      ch.SetupInitialAssignment();
    }
  }

  internal void OnDisable()
  {
    // AI is switched off only on the enemy ship.
    if (this.Ship != null && this.FightAi != null && Ship.isPlayer == false)
      FightAi.enabled = false;

    if (Crew != null)
    {
      foreach (CrewHero ch in Crew)
      {
        if (ch != null)
          Destroy(ch.gameObject);
      }
      // The old array is cleared so any other holder of it sees nulls, then Crew is replaced by an
      // empty array so later loops over it do nothing.
      Array.Clear(Crew, 0, Crew.Length);
    }

    Crew = new CrewHero[0];
    DestroyShields();

    // Uses the cached field rather than the property, so weapon models are hidden only if the Ship
    // component was already fetched.
    if (ship != null)
    {
      // disable weapon models
      foreach (GameObject weaponModel in ship.WeaponsL)
        weaponModel.SetActive(false);

      foreach (GameObject weaponModel in ship.WeaponsR)
        weaponModel.SetActive(false);

      foreach (GameObject weaponModel in ship.WeaponsC)
        weaponModel.SetActive(false);
    }
  }

  public Room GetClosestSupplyRoom(IntVector2 start)
  {
    // GetClosestValid searches only rooms for which this returns false, which here means
    // TITANIUM_STORAGE rooms that are not destroyed.
    ValidateDelegate isSuitable = delegate(Room r) { return (r.data.roomType != RoomType.TITANIUM_STORAGE || r.FightRoom.IsDestroyed); };
    return GetClosestValid(start, isSuitable);
  }


  private Room GetClosestValid(IntVector2 start, ValidateDelegate valid)
  {
    // Path length is counted in graph nodes. The strict comparison keeps the earlier room on ties,
    // and null is returned when no room qualifies.
    int minPath = int.MaxValue;
    Room closestRoom = null;
    Room[] rooms = ship.Rooms;
    for (int i = 0; i < rooms.Length; i++)
    {
      if (!valid(rooms[i]))
      {
        List<GraphNode> path = CrewPathfinder.Search(start, rooms[i].data.GetDoorFrontPositionInGrid());
        // Any candidate room without a path from start throws instead of being skipped.
        if (path == null)
          throw new TitanException("No path found from " + start + " to " + rooms[i].data.GetDoorFrontPositionInGrid());
        else if (minPath > path.Count)
        {
          minPath = path.Count;
          closestRoom = rooms[i];
        }
      }
    }

    return closestRoom;
  }

  /// <summary>
  /// Only BASIC and GRAVITON change the active shield's property block; other types are ignored.
  /// </summary>
  public void switchShield(Shield.ShieldType shieldType)
  {
    if (shieldType == Shield.ShieldType.BASIC)
    {
      ActiveShield.setCurrentPropertyBlock(Shield.ShieldType.BASIC);
    }
    else if (shieldType == Shield.ShieldType.GRAVITON)
    {
      ActiveShield.setCurrentPropertyBlock(Shield.ShieldType.GRAVITON);
    }
  }


  public void ShootEffect(RoomType type, Vector3 destination, TraitType traitType)  // Finds needed Projectile and makes it travel
  {
    // Canons must be assigned before any of these lookups. A missing room type only logs a
    // warning, and no effect plays.
    if (Canons.ContainsKey(type))
      Canons[type].Shoot(destination, traitType);
    else
      Debug.LogWarning("No canon found for " + type + ", no effect played");
  }

  public Vector3 GetWeaponSource(RoomType type, TraitType traitType)
  {
    if (Canons.ContainsKey(type))
      return Canons[type].GetWeaponSource(traitType);
    else
    {
      Debug.LogWarning("No canon found for " + type + ", shooting from ship center instead.");
      // Without a cannon, shots start from the ship's own position.
      return transform.position;
    }
  }

  public Impact GetImpact(RoomType type, TraitType traitType)
  {
    // Returns null when no cannon exists for the room type; the same holds for GetStay and
    // GetProjectile.
    return Canons.ContainsKey(type) ? Canons[type].GetImpact(traitType) : null;
  }

  public StayEffect GetStay(RoomType type, TraitType traitType)
  {
    return Canons.ContainsKey(type) ? Canons[type].getStay(traitType) : null;
  }

  public Projectile GetProjectile(RoomType type, TraitType traitType)
  {
    return Canons.ContainsKey(type) ? Canons[type].GetProjectile(traitType) : null;
  }

  /// <summary>
  /// Starts one delayed destruction for each intact room. The gap starts at 0.3 s and shrinks by
  /// 0.015 s each room until it is no longer above 0.1: rooms fall at 0, 0.3, 0.585, 0.855 s and so
  /// on. The return value is the last start time plus one more gap, or 0 when no room is intact.
  /// </summary>
  public float Explode()
  {
    float delay = 0.3f;
    float destructionTime = 0.0f;
    foreach (Room r in ship.Rooms)
    {
      if (!r.data.destroyed)
      {
        StartCoroutine(DestroyDelayed(r.FightRoom, destructionTime));
        destructionTime += delay;
        if (delay > 0.1f) delay -= 0.015f;
      }
    }
    return destructionTime;
  }

  private IEnumerator DestroyDelayed(FightRoom room, float delay)
  {
    yield return new WaitForSeconds(delay);
    // Damage equal to the room's MaxHp.
    room.Damage(room.MaxHp, false, false, true, 1);
  }
}
