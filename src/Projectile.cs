/*
 * A pooled projectile that flies on an arc from its spawn point to a destination, then applies its
 * owner room's weapon effect to the other ship. Init must run first: it stores damage, target,
 * range (a positive range makes the shot area-of-effect), effect trait and crew hero, aims at the
 * destination and takes a spark effect from the pool. Update moves it along SampleParabola until
 * it reaches the destination. Hit then damages the target, the rooms in the area or the bridge,
 * plays impact and lingering effects, and schedules the return to the pool. HitShield lets a
 * shield absorb damage on the way.
 */
using System;

using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using Object = UnityEngine.Object;

public class Projectile : MonoBehaviour
{
  public bool isEnergy;
  public float maxHeight;
  public float speed;
  public FightRoom Owner { get; private set; }
  private float damage;
  private float empDurationFactor;
  private float overChargeFactor;
  private Vector3 destination;
  private bool done;
  private bool isAoe;
  private bool isDamageOverTime;
  private float range;
  private float ratio;
  private float startDistance;
  private Vector3 startPoint;
  private FightRoom target;
  private bool isCriticalHit;
  private ParticleSystem sparkPrefab = null;
  private ParticleSystem sparkInstance = null;
  private bool resetGameObjectOnHit = false;
  /// <summary>
  /// Local z offset, 0.4 units behind the torpedo, at which Hit samples the enemy tile.
  /// </summary>
  private float lengthCheckPointVectorDebug = -0.4f;
  private TraitType effectType;
  private CrewHero crewHero;

  public void HitShield(Shield shield)
  {
    // The armory upgrade level selects the row of the pierce factor table used below.
    int shieldPiercing = Owner.Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.SHIELD_PIERCING];
    float traitBonus = 0f;
    if(effectType == TraitType.PLASMATACHYONBEAM)
    {
      Trait trait = crewHero.Hero.getSpecialAbilityTrait();
      // Trait value tables are indexed by the hero's 1-based trait level, hence the -1.
      traitBonus += trait.values[3][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
    }
    // Pierced damage comes from the full damage before the shield absorbs anything. Example:
    // damage 100 with factor 0.2 pierces 20; if the shield lets 30 through, the projectile
    // continues with 50.
    float piercedDamage = damage * ((ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SHIELD_PIERCING][shieldPiercing].values["pierce_damage_factor"]) + traitBonus);
    damage = shield.TakeDamage(damage);
    damage += piercedDamage;
    // Leftover damage keeps the projectile flying; only a fully absorbed shot plays the shield
    // impact and returns to the pool.
    if (damage != 0)
      return;

    Impact impact = Owner.Room.ParentShip.FightShip.GetImpact(Owner.Room.data.roomType, effectType);
    impact.transform.position = transform.position;
    impact.transform.SetParent(Owner.Room.ParentShip.otherShip.transform);

    impact.Play(false);
    done = true;
    ObjectPoolManager.Instance.Reset(gameObject);
  }

  private void Hit()
  {
    if(effectType == TraitType.ROCKETDISRUPTORTORPEDO)
    {
      // When the point behind the torpedo lies on a corridor, door or wall tile, the torpedo is
      // pushed 1.1 units along its own forward axis before the hit is resolved.
      var shipRelativeProjectilePosition = Owner.Room.ParentShip.otherShip.GetGridPosition(gameObject.transform.position + transform.TransformDirection(new Vector3(0f, 0f, lengthCheckPointVectorDebug)));
      var tileType = Owner.Room.ParentShip.otherShip.GetTileTypeWithCaches(shipRelativeProjectilePosition);
      if(tileType == TileType.CORRIDOR || tileType == TileType.DOOR || tileType == TileType.WALL)
      {
        gameObject.transform.Translate(new Vector3(0f, 0f, 1.1f), Space.Self);
      }
    }
    CameraControl.Instance.PlayProjectileImpactShake(Owner.Room.data.roomType);
    bool targetDeployedOrDestroyed = false;
    // Taken before any damage is applied, because this hit may destroy the target.
    bool targetWasDestroyed = target != null && target.IsDestroyed;
    bool roomTransferEffect = true;

    if (isAoe)
    {
      List<Room> roomsTouchedByAoe = GetRoomsTouchedByAOE();
      for (int i = 0; i < roomsTouchedByAoe.Count; i++)
      {
        ApplyEffect(roomsTouchedByAoe[i].FightRoom);
        // Hitting at least one room stops the bridge transfer below; an area hit that touches no
        // room sends its damage to the bridge instead.
        roomTransferEffect = false;
      }
    }
    else if (target != null)
    {
      if (ApplyEffect(target))
      {
        targetDeployedOrDestroyed = true;
      }
    }
    else
    {//hit bridge
      // A single-target shot with no target room hits the bridge for TransferToBridgeFactor ×
      // damage.
      Owner.Room.ParentShip.otherShip.Bridge.FightRoom.Damage(Owner.TransferToBridgeFactor * damage, true, isCriticalHit, true, overChargeFactor);
    }

    // The impact effect plays when the target was already destroyed or when ApplyEffect did not
    // report true.
    if (targetWasDestroyed || !targetDeployedOrDestroyed)
    {
      Impact impact = Owner.Room.ParentShip.FightShip.GetImpact(Owner.Room.data.roomType, effectType);
      Trait trait = crewHero != null ? crewHero.Hero.getSpecialAbilityTrait() : null;

      TraitType specialType = effectType;

      StayEffect stay = null;
      // Lingering effects exist only for EMP rooms and for rockets whose hero has the disruptor
      // torpedo trait.
      if (Owner.Room.data.roomType == RoomType.EMP ||
          (Owner.Room.data.roomType == RoomType.ROCKET && trait != null && trait.type == TraitType.ROCKETDISRUPTORTORPEDO))
      {
        stay = Owner.Room.ParentShip.FightShip.GetStay(Owner.Room.data.roomType, effectType);
      }
      impact.transform.position = destination;
      impact.transform.SetParent(Owner.Room.ParentShip.otherShip.transform);
      impact.Play(true);
      if (stay != null)
      {
        if (specialType == TraitType.EMPBLACKHOLE || specialType == TraitType.ROCKETDISRUPTORTORPEDO
          || specialType == TraitType.LASERGAMMARAY || specialType == TraitType.LASERDELTARAY)
        {
          if (trait != null)
          {
            // Special traits take their stay duration from trait row 2 and place the effect at the
            // projectile's position; other stays use the EMP room upgrade duration at the
            // destination.
            stay.Init(trait.values[2][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1], 1, transform.position, Owner.Room.ParentShip.otherShip, Owner.Room);
          }
          else
          {
            Debug.LogWarning("no special stay duration defined! (z-Value)");
          }
        }
        else
        {
          stay.Init((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Owner.Room.data.roomType, Owner.Room.data.upgradeLevel).duration, 1, destination, Owner.Room.ParentShip.otherShip, Owner.Room);
        }

        if (isAoe && isDamageOverTime && trait != null)
        { // laser/plasma using specific traits
          // Example: damage 50, trait percent 0.1 and overcharge 1.5 give 7.5 damage over time
          // across the rooms in the area.
          float percent = trait.values[1][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
          float overChargeDamage = (damage * percent) * overChargeFactor;
          List<Room> roomsTouchedByAoe = GetRoomsTouchedByAOE();
          stay.DoDamageOverTime(roomsTouchedByAoe, overChargeDamage, overChargeFactor);
        }
      }
    }

    if (isAoe && roomTransferEffect)
    {
      // This bridge transfer uses a factor of 1 instead of overChargeFactor.
      Owner.Room.ParentShip.otherShip.Bridge.FightRoom.Damage(Owner.TransferToBridgeFactor * damage, true, isCriticalHit, true, 1f);
    }

    if (resetGameObjectOnHit)
    {
      // The object is hidden, so the delayed reset runs on SceneController; an inactive GameObject
      // cannot run its own coroutines.
      gameObject.SetActive(false);
      SceneController.Instance.StartCoroutine(ResetGameObjectIn(1));
    }
    else
    {
      // This branch reads the crew hero's special trait, so projectiles created without
      // resetObjectOnHit need a crew hero that has one.
      Trait trait = crewHero.Hero.getSpecialAbilityTrait();
      float timeToTravel = trait.values[2][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
      gameObject.transform.parent = Owner.Room.ParentShip.otherShip.transform.transform;
      SceneController.Instance.StartCoroutine(ResetGameObjectIn(timeToTravel));
    }

    // The spark taken from the pool in Init goes back to the pool here.
    ObjectPoolManager.Instance.Reset(sparkInstance.gameObject);
  }


  private IEnumerator ResetGameObjectIn(float time)
  {
    yield return new WaitForSeconds(time);
    ObjectPoolManager.Instance.Reset(gameObject);
  }

  void Update()
  {
    if (done)
      return;

    // Both values become Vector2 of (x, z), so arrival is measured on the ground plane and height
    // is ignored.
    Vector2 pos = new Vector3(transform.position.x, transform.position.z);
    Vector2 dest = new Vector3(destination.x, destination.z);
    if (Vector2.Distance(pos, dest) > 0.25f && ratio < 1)
    {
      Vector3 last = transform.position;
      // Progress advances by speed / startDistance per second: a 10-unit shot at speed 5 takes 2 s
      // to reach ratio 1.
      ratio += Time.deltaTime * speed / startDistance;
      transform.position = SampleParabola(startPoint, destination, maxHeight, ratio);
      Vector3 currDir = (transform.position - last).normalized;
      transform.rotation = Quaternion.LookRotation(currDir);
    }
    else
    {
      done = true;
      Hit();
    }
  }


  public void Init(float damageIn, FightRoom owner, Vector3 destinationIn, FightRoom targetIn, float rangeIn, bool isCritical, bool collideWithShield, bool DamageOverTime, bool resetObjectOnHit, TraitType inEffectType, CrewHero crewHeroIn, float empDurationFactorIn, float overChargeFactorIn)
  {
    target = targetIn;
    Owner = owner;
    destination = destinationIn;
    damage = damageIn;
    empDurationFactor = empDurationFactorIn;
    overChargeFactor = overChargeFactorIn;
    range = rangeIn;
    done = false;
    // Any range above zero makes the shot area-of-effect.
    isAoe = (range > 0);
    transform.LookAt(destination);
    startPoint = transform.position;
    startDistance = Vector3.Distance(transform.position, destination);
    ratio = 0;
    isCriticalHit = isCritical;
    sparkPrefab = ResourceLoader.Instance.Load<ParticleSystem>("Effects/Prefabs/Rocket/Sparks");
    sparkInstance = ObjectPoolManager.Instance.Get(sparkPrefab.gameObject).GetComponent<ParticleSystem>();
    isDamageOverTime = DamageOverTime;
    resetGameObjectOnHit = resetObjectOnHit;
    effectType = inEffectType;
    crewHero = crewHeroIn;

    // Projectiles that should not collide with shields have their collider made a trigger, but
    // only when a SphereCollider is present.
    if (!collideWithShield)
      disableCollider();
  }

  private void disableCollider()
  {
    if (gameObject.GetComponent<SphereCollider>() != null)
    {
      (gameObject.GetComponent(typeof(Collider)) as Collider).isTrigger = true;
    }
  }

  /// <summary>
  /// Returns true only when Damage on the room reports true. Rocket shots with a trait not listed
  /// below do nothing and return false, and room types not listed throw.
  /// </summary>
  private bool ApplyEffect(FightRoom appliedTo)
  {
    bool result = false;
    switch (Owner.Room.data.roomType)
    {
      case RoomType.ROCKET:
        switch (effectType)
        {
          case TraitType.ROCKETQUANTUMBARRAGE:
          case TraitType.ROCKET:
          case TraitType.ROCKETSTRINGBARRAGE:
            if (appliedTo.Damage(damage, true, isCriticalHit, true, overChargeFactor))
            {
              result = true;
            }
            else
            {
              sparkInstance.transform.SetParent(appliedTo.transform);
              sparkInstance.transform.position = appliedTo.Room.Center;
              // Sparks start after a random 0.1–0.3 s delay, and their pool reset waits for that
              // delay plus the prefab duration.
              sparkInstance.startDelay = UnityEngine.Random.Range(0.1f, 0.3f);  // randomly offset spark play
              sparkInstance.Play();
              ObjectPoolManager.Instance.ResetDelayed(sparkInstance.gameObject, sparkPrefab.duration + sparkInstance.startDelay);
            }
            break;

          case TraitType.ROCKETDISRUPTORTORPEDO:
            {
              if (appliedTo.Damage(damage, true, isCriticalHit, true, overChargeFactor))
              {
                result = true;
              }
              break;
            }
        }
        break;
      case RoomType.LASER:
      case RoomType.PLASMA:
      case RoomType.TURRET:
        if (appliedTo.Damage(damage, true, isCriticalHit, true, overChargeFactor))
        {
          result = true;
        }
        break;

      case RoomType.EMP:
        if (appliedTo.Damage(damage, true, isCriticalHit, true, overChargeFactor))
        {
          result = true;
        }
        else
        {
          // CHANCE_TO_AVOID_EMP values from all of the crew hero's traits are added up; with a
          // total of 0.25, the EMP is avoided when Random.value is 0.25 or less.
          float chancePercentage = 0.0f;
          if (appliedTo.crewHero != null)
          {
            int index = 0;
            foreach (Trait trait in appliedTo.crewHero.Hero.GetTraits())
            {
              if (trait.type == TraitType.CHANCE_TO_AVOID_EMP)
              {
                // index follows each trait's position in GetTraits so that the matching level is
                // read.
                chancePercentage += trait.values[0][appliedTo.crewHero.Hero.GetTraitLevels()[index] - 1];
              }
              ++index;
            }
          }
          if (chancePercentage <= 0.0f || UnityEngine.Random.value > chancePercentage)
          {
            // Disable time = EMP upgrade duration × empDurationFactor × the owner's expedition
            // factor, counted from now.
            appliedTo.DisabledUntil = Time.time + (float)(RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Owner.Room.data.roomType, Owner.Room.data.upgradeLevel).duration * empDurationFactor * Owner.GetExpeditionFactor());
            // A room gets at most one EmpEffect component.
            if (appliedTo.GetComponent<EmpEffect>() == null)
              appliedTo.gameObject.AddComponent<EmpEffect>().Init();

            if (appliedTo.Room.ParentShip.isPlayer)
              FightUi.Instance.SortAbilityButtons();
          }

        }
        break;
      default:
        throw new TitanException("Don't know how to apply " + Owner.Room.data.roomType + " effect.");
    }
    return result;
  }


  /// <summary>
  /// Moves linearly from start to end and adds an offset of NumericSin(t·π) × height. When the
  /// heights differ, the offset points along a vector perpendicular to the travel direction in the
  /// vertical plane containing it, built from two cross products and flipped when the end is
  /// higher.
  /// </summary>
  private static Vector3 SampleParabola(Vector3 start, Vector3 end, float height, float t)
  {
    // Height differences under 0.1 are treated as level, and the offset is applied straight along
    // world y.
    if (Mathf.Abs(start.y - end.y) < 0.1f)
    {
      //start and end are roughly level, pretend they are - simpler solution with less steps
      Vector3 travelDirection = end - start;
      Vector3 result = start + t * travelDirection;
      result.y += Utils.NumericSin(t * Mathf.PI) * height;
      return result;
    }
    else
    {
      //start and end are not level, gets more complicated
      Vector3 travelDirection = end - start;
      Vector3 levelDirection = end - new Vector3(start.x, end.y, start.z);
      Vector3 right = Vector3.Cross(travelDirection, levelDirection);
      Vector3 up = Vector3.Cross(right, travelDirection);
      if (end.y > start.y) up = -up;
      Vector3 result = start + t * travelDirection;
      result += ((Utils.NumericSin(t * Mathf.PI)) * height) * up.normalized;
      return result;
    }
  }

  private List<Room> GetRoomsTouchedByAOE()
  {
    // The area is measured on the target ship around the destination with the stored range.
    return Owner.Room.ParentShip.otherShip.GetRoomsTouchedByAOE(destination, range);
  }
}
