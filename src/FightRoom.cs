/*
 * Runs one room of a ship during a fight. It holds the room's hit points, charge and disabled
 * time, and builds its damage, shield, hit-point and cooldown values from upgrade tables, armory
 * research, crew traits, alliance boosts and expedition settings. InitFloaters must run before
 * Init, because Init refreshes the health bar that InitFloaters finds. Charge grows through
 * AddCharge, which Update calls every frame for turrets. Shoot spends that charge on projectiles,
 * shields or repair effects and then resets it. Damage lowers hit points, passes a share to the
 * bridge and runs Destruction once when they first reach zero, while Heal, repair effects and
 * TriggerAtInterval raise them and show healing text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// behaviour of an in game room (cooldown, state, display...)
/// </summary>
public class FightRoom : TimedScript
{
	/// <summary>
	/// Destruction uses the bridge sound and effect for the bridge room and the room sound and
	/// effect for every other room; the effect prefabs are taken from the object pool.
	/// </summary>
	public AudioClip bridgeDescrutionSound;
	public ParticleSystem bridgeDestrutionEffect;
	public CrewHero crewHero;
	public AudioClip roomDescrutionSound;
	public ParticleSystem roomDestrutionEffect;
	/// <summary>
	/// Styling for the floating numbers: Damage uses the damage colour and TriggerAtInterval uses
	/// the heal colour, and both share the speed and base font size.
	/// </summary>
	public Color floatingTextDamgeColor;
	public Color floatingTextHealColor;
	public Vector3 floatingTextSpeed;
	public int floatingTextFontSize;

	private AudioSource audioSource;
	/// <summary>
	/// Fraction of one cooldown completed. 1 means ready, and values above 1 up to the configured
	/// maximum are overcharge, which later becomes a damage or shield multiplier.
	/// </summary>
	private float charge;
	/// <summary>
	/// Healing summed by Heal when text is requested; TriggerAtInterval turns it into one floating
	/// number and clears it.
	/// </summary>
	private float cumulatedHeal = 0;
	/// <summary>
	/// Damage per shot, cached by UpdateExternalInfluence for weapon rooms and read by
	/// FireOneProjectile when each projectile launches.
	/// </summary>
	private int damage;
	/// <summary>
	/// Time.time until which the room cannot charge; read through IsDisabled and extended through
	/// the DisabledUntil setter.
	/// </summary>
	private float disabledUntil = 0;
	private GameObject healthBarGo;
	private Slider healthBar;
	/// <summary>
	/// Trait-driven repair component owned by CheckForHealerAndApplyHealing, so one instance is
	/// updated instead of adding a new one each interval.
	/// </summary>
	private RepairAbilityEffect currentHealEffect;
	private GameObject lights;
	/// <summary>
	/// Starts at 1/1 so that the first UpdateExternalInfluence divides by a non-zero max and keeps
	/// the current hit points equal to the max.
	/// </summary>
	private RoomStatus status = new RoomStatus(1, 1);

	/// <summary>
	/// Share of each hit on a non-bridge room that Damage also deals to this ship's bridge.
	/// </summary>
	public float TransferToBridgeFactor { get; private set; }
	public Room Room { get; private set; }
	/// <summary>
	/// Base seconds for a full charge, from the upgrade level's speed; GetFinalCooldownTime applies
	/// module and trait reductions to it.
	/// </summary>
	public float ChargeTime { get; private set; }
	public float CurrentHp { get { return status.currentHp; } }
	public float MaxHp { get { return status.maxHp; } }
	public bool IsDestroyed { get { return (status.currentHp <= 0); } }
	/// <summary>
	/// The setter only ever extends the disable. Example: if disabledUntil is 10 and 8 is assigned,
	/// it stays 10; assigning 12 makes it 12.
	/// </summary>
	public float DisabledUntil { get { return disabledUntil; } set { disabledUntil = Mathf.Max(value, disabledUntil); } }
	/// <summary>
	/// Needs a full charge and a room that can work, so a destroyed or disabled room reports not
	/// charged even while charge is 1 or more.
	/// </summary>
	public bool IsCharged { get { return charge >= 1 && CanWork; } }
	public float Charge { get { return charge; } set { charge = value; } }
	public bool IsDisabled { get { return disabledUntil > Time.time; } }
	public bool CanWork  // a room can work if it is not destroyed, has been built and is not disabled
	{
		// An upgrade level of 0 counts as not built. Health, the destroyed flag and the disable
		// time are checked as well.
		get { return !IsDestroyed && !Room.data.destroyed && Room.data.upgradeLevel != 0 && !IsDisabled; }
	}

	/// <summary>
	/// Sets up fight state for the room. It refreshes the health bar, so InitFloaters must already
	/// have set healthBarGo and healthBar.
	/// </summary>
	public void Init()
	{
		Room = GetComponent<Room>();

		audioSource = GetComponent<AudioSource>();

		TransferToBridgeFactor = GameSettingsManager.Instance.GameSettings.fightSettings.damageTransferToBridge;

		// -1 keeps IsDisabled false from the start, since Time.time is never negative.
		this.disabledUntil = -1f;

		// upgradeValues is indexed by upgrade level, so the level must be a valid index even for
		// an unbuilt level-0 room.
		UpgradeValue.RoomUpgradeValue upgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType).upgradeValues[Room.data.upgradeLevel];
		ChargeTime = upgradeValue.speed;

		// Runs before status is rebuilt, so maxHp is whatever an earlier UpdateExternalInfluence
		// left; a room stored with health 0 or below is reported to the fight controller as
		// destroyed.
		if (FightController.Instance != null)
		{
			if (status.maxHp == 0 || Room.data.health <= 0)
			{
				FightController.Instance.RoomDestroyed(Room);
			}
		}

		// Resetting to 1/1 makes UpdateExternalInfluence scale current hit points by newMax/1, so
		// they equal the new max before the percentage below is applied.
		status = new RoomStatus(1, 1);
		UpdateExternalInfluence();

		// Player rooms always start full; enemy rooms start at their stored health percentage.
		// Example: maxHp 500 and health 40 give 200 hit points.
		float healthPercent = Room.ParentShip.isPlayer ? 100f : Room.data.health;

		status.currentHp = status.maxHp * healthPercent / 100f;

		UpdateHealthBar();

		// The bridge also drives the ship-wide bar in the fight UI, so it is refreshed here as
		// well.
		if (Room.data.roomType == RoomType.BRIDGE)
		{
			FightUi.Instance.UpdateBridgeHealthBar(this);
		}

		// turns off all lights
		Transform lightsTransform = Room.RoomModel.transform.Find("Ability_room_warning_Lights");
		if (lightsTransform != null)
		{
			lights = lightsTransform.gameObject;
		}

		SetLights(false);

		// Tick interval for TimedScript, whose hook TriggerAtInterval handles healing text and
		// trait healing below.
		interval = 1;
	}

	/// <summary>
	/// Ability rooms that are neither finished nor destroyed rebuild their model on enable.
	/// </summary>
	void OnEnable()
	{
		if (Room.data.roomType.IsAbility() &&
		    !Room.data.buildFinished &&
		    !Room.data.destroyed)
		{
			Room.UpdateModel();
		}
	}

	void OnDisable()
	{
		// Returns early while the application quits or the scene reloads, so none of the reset
		// steps below run then.
		if (SceneController.ApplicationQuittingOrReloading)
		{
			return;
		}

		healthBarGo.SetActive(false);

		// Clears the room back to an undamaged, uncharged state so the next enable starts fresh:
		// charge, destroyed flag, stored health and current hit points.
		charge = 0;

		Room.data.destroyed = false;
		Room.data.health = 100;
		status.currentHp = status.maxHp;
		Room.UpdateModel();

		// The true argument also finds inactive projectiles. FireOneProjectile parents each
		// projectile under this room, so this removes every shot this room still has in flight.
		Projectile[] projectiles = GetComponentsInChildren<Projectile>(true);

		for (int i = 0; i < projectiles.Length; i++)
		{
			Destroy(projectiles[i].gameObject);
		}

		// Only a RepairAbilityEffect on this object that also carries a ParticleSystem has its
		// particles stopped; the component itself stays.
		RepairAbilityEffect effectsEffect = GetComponent<RepairAbilityEffect>();

		if (effectsEffect != null && effectsEffect.GetComponent<ParticleSystem>() != null)
		{
			effectsEffect.GetComponent<ParticleSystem>().Stop();
		}

		SetLights(false);

		// destroyed was just set to false, so here only the ability type and buildFinished decide
		// whether the model is refreshed a second time.
		if (Room.data.roomType.IsAbility() &&
		    !Room.data.buildFinished &&
		    !Room.data.destroyed)
		{
			Room.UpdateModel();
		}
	}

	/// <summary>
	/// Only turret rooms act here: once the fight has started, is not over, is not animating and
	/// has restarted after a revive, they charge every frame and fire by themselves.
	/// </summary>
	void Update()
	{
		base.Update();

		if (Room.data.roomType == RoomType.TURRET && FightController.Instance != null &&
		    FightController.Instance.FightStarted && !FightController.Instance.Gameover && !FightController.currentlyAnimating &&
		    FightController.Instance.FightStartedAfterRevive)
		{
			AddCharge(Time.deltaTime);

			// Uses a strict > 1 while IsCharged accepts >= 1. Shoot still checks IsCharged and
			// CanWork, and it resets charge after firing.
			if (charge > 1)
			{
				Room target = null;
				// Picks the enemy ability room that is not destroyed, has crew and has the lowest
				// hit-point ratio. Example: 30/100 (0.3) beats 80/200 (0.4). On a tie the earlier
				// room in the list is kept because the comparison is strict.
				foreach (Room otherRoom in Room.ParentShip.otherShip.Rooms)
				{
					if (otherRoom.data.roomType.IsAbility() && !otherRoom.FightRoom.IsDestroyed && otherRoom.FightRoom.crewHero != null)
					{
						if (target == null || otherRoom.FightRoom.CurrentHp / otherRoom.FightRoom.MaxHp < target.FightRoom.CurrentHp / target.FightRoom.MaxHp)
						{
							target = otherRoom;
						}
					}
				}

				// With no crewed, living ability room on the enemy ship, the turret shoots at the
				// enemy bridge.
				if (target == null)
				{
					target = Room.ParentShip.otherShip.Bridge;
				}

				Shoot(target.Center);
			}
		}
	}

	/// <summary>
	/// Recomputes max hit points for the current crew and scales current hit points so the ratio
	/// stays the same. Example: 50 of 100 becomes 75 of 150.
	/// </summary>
	public void UpdateExternalInfluence()
	{
		float maxHp = GetFinalMaxHp(crewHero != null ? crewHero.Hero : null);

		float currentMaxHp = status.maxHp;
		status.currentHp *= maxHp / currentMaxHp;

		status.maxHp = maxHp;

		// Only weapon rooms cache damage, because GetFinalDamage throws for any other type. The
		// shield room instead asks the active shield to recompute its capacity.
		switch (Room.data.roomType)
		{
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
			case RoomType.TURRET:
				damage = GetFinalDamage(crewHero != null ? crewHero.Hero : null);
				break;
			case RoomType.SHIELD:
				if (Room.ParentShip.FightShip.ActiveShield != null)
				{
					Room.ParentShip.FightShip.ActiveShield.UpdateMaxShieldHps();
				}
				break;
		}
	}

	/// <summary>
	/// Damage = (base + commander skill × commander factor) × armory factor × module bonus ×
	/// alliance boost × expedition factor × (1 + trait bonuses), rounded. Example: (100 + 20 × 0.5)
	/// × 1.2 × 1 × 1 × 1 × 1.15 = 151.8, which gives 152.
	/// </summary>
	public int GetFinalDamage(Hero hero)
	{
		double baseDamage;
		double commanderDamageFactor = 1;
		double commanderDamage = 0;
		float damageFactor = 1;
		double bonusesFactor = 1;

		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
		float expeditionFactor = GetExpeditionFactor();

		double damageBonusAll = 0;
		double damageBonusRoomType = 0;
		double damageBonusTrait = 0;

		List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

		// Trait bonuses count only when a hero is passed and the room has crew. Another hero's
		// leader traits count only if the crew in that hero's own assigned room is in place and
		// able to work.
		if (hero != null && crewHero != null)
		{
			foreach (Hero otherHero in heroes)
			{
				if (otherHero.GetAssignedRoom() != null && otherHero.GetAssignedRoom().FightRoom.crewHero != null && otherHero.GetAssignedRoom().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork())
				{
					Trait[] traits = otherHero.GetTraits();
					// traitIndex runs in step with GetTraitLevels, and a trait at level L reads
					// values[0][L - 1], so level 1 reads the first entry.
					int traitIndex = 0;
					foreach (Trait otherHeroTrait in traits)
					{
						// The room-type leader bonus applies only when the leading hero belongs to
						// this room's type; the all-rooms bonus has no such condition.
						if (otherHeroTrait.type == TraitType.LEADER_DAMAGE_FOR_ALL_ROOMTYPE && otherHero.GetRoomType() == Room.data.roomType)
						{
							damageBonusRoomType += otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1];
						}
						else if (otherHeroTrait.type == TraitType.LEADER_DAMAGE_FOR_ALL)
						{
							damageBonusAll += otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1];
						}

						traitIndex++;
					}
				}
			}

			// The crew's own BONUS_DAMAGE and the special weapon traits add their values[0] entry.
			// Levels are read from crewHero.Hero through GetTraitIndex, not from the hero
			// parameter.
			Trait[] heroTraits = hero.GetTraits();
			int heroTraitIndex = 0;
			foreach (Trait heroTrait in heroTraits)
			{
				switch (heroTrait.type)
				{
					case TraitType.BONUS_DAMAGE:
						damageBonusTrait += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTrait.GetTraitIndex()] - 1];
						break;
					case TraitType.LASERPROTON:
					case TraitType.LASERGAMMARAY:
					case TraitType.PLASMASUPERNOVACANNON:
					case TraitType.PLASMATACHYONBEAM:
					case TraitType.ROCKETDISRUPTORTORPEDO:
					case TraitType.ROCKETQUANTUMBARRAGE:
					case TraitType.EMPBLACKHOLE:
					case TraitType.LASERDELTARAY:
					case TraitType.PLASMASHURIKEN:
					case TraitType.ROCKETSTRINGBARRAGE:
						damageBonusTrait += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTrait.GetTraitIndex()] - 1];
						break;
				}

				heroTraitIndex++;
			}
		}

		// Each weapon type reads its own upgrade table for base damage and commander factor. Laser
		// and plasma use the energy research factor; rocket and EMP use the physical one.
		switch (Room.data.roomType)
		{
			case RoomType.LASER:
				UpgradeValue.LaserRoomUpgradeValue laserUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.LaserRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
				baseDamage = laserUpgradeValue.damage;
				commanderDamageFactor = laserUpgradeValue.commander_damage_factor;
				damageFactor = GetEnergyWeaponDamageFactor();

				// The alliance boost applies only when the player is in an alliance and a boost
				// for this room type is active; its factor is looked up by alliance level.
				if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.LASER))
				{
					bonusesFactor = allianceProgression[alliance.level].boostFactors[RoomType.LASER];
				}

				if (hero != null)
				{
					commanderDamage = hero.GetSkill(0);
				}
				break;
			case RoomType.ROCKET:
				UpgradeValue.RocketRoomUpgradeValue rocketUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
				baseDamage = rocketUpgradeValue.damage;
				commanderDamageFactor = rocketUpgradeValue.commander_damage_factor;
				damageFactor = GetPhysicalWeaponDamageFactor();

				if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.ROCKET))
				{
					bonusesFactor = allianceProgression[alliance.level].boostFactors[RoomType.ROCKET];
				}

				if (hero != null)
				{
					commanderDamage = hero.GetSkill(0);
				}
				break;
			case RoomType.EMP:
				UpgradeValue.EmpRoomUpgradeValue empUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
				baseDamage = empUpgradeValue.damage;
				commanderDamageFactor = empUpgradeValue.commander_damage_factor;
				damageFactor = GetPhysicalWeaponDamageFactor();
				// EMP rooms ignore the expedition bonus, even where the expedition lists one for
				// them.
				expeditionFactor = 1;

				if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.EMP))
				{
					bonusesFactor = allianceProgression[alliance.level].boostFactors[RoomType.EMP];
				}

				if (hero != null)
				{
					commanderDamage = hero.GetSkill(0);
				}
				break;
			case RoomType.PLASMA:
				UpgradeValue.PlasmaRoomUpgradeValue plasmaUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
				baseDamage = plasmaUpgradeValue.damage;
				commanderDamageFactor = plasmaUpgradeValue.commander_damage_factor;
				damageFactor = GetEnergyWeaponDamageFactor();

				if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.PLASMA))
				{
					bonusesFactor = allianceProgression[alliance.level].boostFactors[RoomType.PLASMA];
				}

				if (hero != null)
				{
					commanderDamage = hero.GetSkill(0);
				}
				break;
			// Turrets take only base damage. Commander damage, armory and alliance factors stay at
			// their neutral values, but module and expedition factors and trait bonuses still
			// apply.
			case RoomType.TURRET:
				UpgradeValue.TurretRoomUpgradeValue turretUpgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.TurretRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
				baseDamage = turretUpgradeValue.damage;
				break;
			// Non-weapon rooms have no damage value; asking for one throws.
			default:
				throw new TitanException("Trying to get final damage from room without damage : " + Room.data, -1);
		}

		// The product is rounded to the nearest whole number, so a value of 151.5 or more gives
		// 152.
		int result = Mathf.RoundToInt((float)((baseDamage + commanderDamage * commanderDamageFactor) * damageFactor * Room.ModuleBonuses.damage * bonusesFactor *
		                                      expeditionFactor * (1 + damageBonusAll + damageBonusTrait + damageBonusRoomType)));

		return result;
	}

	/// <summary>
	/// Gives the shield charge that this shield room adds. It throws for other room types and gives
	/// 0 while the room is destroyed.
	/// </summary>
	public int GetFinalShieldHp(Hero hero)
	{
		if (Room.data.roomType != RoomType.SHIELD)
		{
			throw new TitanException("Trying to get shield HP from " + Room.data, -1);
		}

		if (IsDestroyed)
		{
			return 0;
		}

		UpgradeValue.ShieldRoomUpgradeValue upgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ShieldRoomUpgradeValue>(RoomType.SHIELD, Room.data.upgradeLevel);
		int baseCharge = upgradeValue.charge;

		if (hero != null)
		{
			// Commander bonus = commander factor × skill, truncated. Example: charge 200 + (int)(2
			// × 30) = 260; a graviton trait of 0.25 makes the factor 1.25, so (int)(260 × 1.25) =
			// 325.
			int bonusShieldValue = (int)(upgradeValue.commander_charge_factor * hero.GetSkill(0));
			baseCharge += bonusShieldValue;

			float factor = 1;

			Trait trait = hero.getSpecialAbilityTrait();

			if (trait != null && trait.type == TraitType.SHIELDGRAVITON)
			{
				factor += trait.values[0][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
			}

			baseCharge = (int)(baseCharge * factor);
		}

		double bonusesFactor = 1;
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;

		if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.SHIELD))
		{
			bonusesFactor = allianceProgression[alliance.level].boostFactors[RoomType.SHIELD];
		}

		// Mega-shield research is read from this room's own ship and multiplies the shield
		// together with expedition, module and alliance factors before rounding.
		int megaShieldResearchLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.MEGASHIELDS];
		float megaShieldFactor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.MEGASHIELDS][megaShieldResearchLevel].values["shield_hp_factor"];

		float expeditionFactor = GetExpeditionFactor();
		baseCharge = Mathf.RoundToInt(baseCharge * expeditionFactor * megaShieldFactor * Room.ModuleBonuses.shield * (float)bonusesFactor);

		return baseCharge;
	}

	/// <summary>
	/// Gives 1 unless the room is on the player ship at an expedition location whose settings list
	/// a bonus for this room type; in that case the listed value is used.
	/// </summary>
	public float GetExpeditionFactor()
	{
		float result = 1;
		if (Room.ParentShip.isPlayer && SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
		{
			GameSettings.ExpeditionSettings expedition = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
			if (expedition.bonusDamage.ContainsKey(Room.data.roomType))
			{
				result = expedition.bonusDamage[Room.data.roomType];
			}
		}
		return result;
	}

	/// <summary>
	/// Module rooms take their hit points from the ship's tech lab upgrade table at the module's
	/// level; other rooms use their own upgrade table. Armory research and hero traits then scale
	/// the result.
	/// </summary>
	public int GetFinalMaxHp(Hero hero)
	{
		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType);
		float baseHp;

		if (Room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
			Room techLab = null;

			// If several rooms are tech labs, the last one found in Rooms decides.
			for (int i = 0; i < Room.ParentShip.Rooms.Length; i++)
			{
				if (Room.ParentShip.Rooms[i].data.roomType == RoomType.TECH_LAB)
				{
					techLab = Room.ParentShip.Rooms[i];
				}
			}

			if (techLab == null)
			{
				throw new TitanException("Looking for module max hp but the parent ship has no tech lab", -1);
			}

			UpgradeValue.TechLabRoomUpgradeValue upgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.TechLabRoomUpgradeValue>(RoomType.TECH_LAB, techLab.data.upgradeLevel);

			switch (Room.data.upgradeLevel)
			{
				// Levels 0 and 1 both use the first module entry; any level above 3 throws.
				case 0:
				case 1:
					baseHp = upgradeValue.module1maxHp;
					break;
				case 2:
					baseHp = upgradeValue.module2maxHp;
					break;
				case 3:
					baseHp = upgradeValue.module3maxHp;
					break;
				default:
					throw new TitanException("Unknown module upgrade level : " + Room.data.upgradeLevel, -1);
			}
		}
		else
		{
			baseHp = roomProperties.upgradeValues[Room.data.upgradeLevel].maxHp;
		}

		// bonus
		float allHeroesBonus = 0;
		float heroBonus = 0;

		// Bonuses need a positive base and a hero. The leader check looks at this room's crew
		// being in place, not at the leading hero's own room, and it reads crewHero, so the field
		// must be set whenever a hero is passed.
		if (baseHp > 0 && hero != null)
		{
			List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

			foreach (Hero otherHero in heroes)
			{
				Trait[] traits = otherHero.GetTraits();
				int traitIndex = 0;
				foreach (Trait otherHeroTrait in traits)
				{
					if (crewHero.IsCurrentlyInRoomAndCanWork() && otherHeroTrait.type == TraitType.LEADER_ROOM_HEALTH_ALL)
					{
						allHeroesBonus += otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1];
					}

					traitIndex++;
				}
			}

			Trait[] heroTraits = crewHero.Hero.GetTraits();
			int heroTraitIndex = 0;
			foreach (Trait heroTrait in heroTraits)
			{
				if (heroTrait.type == TraitType.BONUS_ROOM_HEALTH)
				{
					heroBonus += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTraitIndex] - 1];
				}

				heroTraitIndex++;
			}
		}

		// The bridge is scaled by hardened-hull research and every other room by reinforced-walls
		// research, both taken from this ship's own research levels.
		if (Room.data.roomType == RoomType.BRIDGE)
		{
			int hardenedHullResearchLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HARDENED_HULL];
			baseHp *= ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.HARDENED_HULL][hardenedHullResearchLevel].values["bridge_hp_factor"];
		}
		else
		{
			int reinforcedBayResearchLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.REINFORCED_WALLS];
			baseHp *= ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.REINFORCED_WALLS][reinforcedBayResearchLevel].values["room_hp_factor"];
		}

		// Example: base 400 × research 1.1 = 440, module factor 1, own bonus 0.1 and leader bonus
		// 0.05 give 440 × 1.15 = 506.
		int result = Mathf.RoundToInt(baseHp * Room.ModuleBonuses.hp * (1 + heroBonus + allHeroesBonus));
		return result;
	}

	/// <summary>
	/// Supercharge research factor of this room's ship, used by GetFinalDamage for laser and plasma
	/// rooms.
	/// </summary>
	float GetEnergyWeaponDamageFactor()
	{
		int superchargeResearchLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.SUPERCHARGE];
		float energyFactor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SUPERCHARGE][superchargeResearchLevel].values["energy_damage_factor"];

		return energyFactor;
	}

	/// <summary>
	/// Explosive-shells research factor of this room's ship, used by GetFinalDamage for rocket and
	/// EMP rooms.
	/// </summary>
	float GetPhysicalWeaponDamageFactor()
	{
		int physicalResearchLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.EXPLOSIVE_SHELLS];
		float physicalFactor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.EXPLOSIVE_SHELLS][physicalResearchLevel].values["physical_damage_factor"];

		return physicalFactor;
	}


	/// <summary>
	/// Finds and places the room's health bar. It sets Room itself, so it can run before Init,
	/// which relies on it.
	/// </summary>
	public void InitFloaters()
	{
		Room = GetComponent<Room>();

		healthBarGo = Room.WorldFloaterFight.transform.Find("HealthBar").gameObject;
		healthBarGo.SetActive(false);

		Vector3 anchorPos;

		// The bar position depends on the room's width; only widths 2 and 3 are handled, and any
		// other width throws.
		switch (Room.data.roomType.Size().x)
		{
			case 2:
				anchorPos = new Vector3(-13.5f, -13.9f, 42f);
				break;
			case 3:
				anchorPos = new Vector3(-39f, 14f, 42f);
				break;
			default:
				throw new TitanException("No health bar position defined for room size " + Room.data.roomType.Size().x, -1);
		}

		healthBarGo.GetComponent<RectTransform>().anchoredPosition = anchorPos;

		// Takes the first Slider under the bar, inactive ones included, and gives its fill the
		// player or enemy sprite.
		healthBar = healthBarGo.GetComponentsInChildren<Slider>(true)[0];
		healthBar.transform.Find("Fill Area/Fill").GetComponent<Image>().sprite = Room.ParentShip.isPlayer ? FightUi.Instance.playerRoomHealthBar : FightUi.Instance.enemyRoomHealthBar;
	}

	/// <summary>
	/// Applies one hit and returns whether the room is destroyed afterwards. Incoming damage is
	/// first scaled by the attacking ship's research: hullbreaker for the bridge, shock shots for
	/// every other room.
	/// </summary>
	public bool Damage(float damageTaken, bool showDamages, bool isCritical = false, bool reportInCombatLog = true, float overCharge = 1)
	{
		if (Room.data.roomType == RoomType.BRIDGE)
		{
			int hullbreakerResearchLevel = Room.ParentShip.otherShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HULLBREAKER];
			damageTaken *= ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.HULLBREAKER][hullbreakerResearchLevel].values["bridge_damage_factor"];
		}
		else
		{
			int shockShotsResearchLevel = Room.ParentShip.otherShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.SHOCK_SHOTS];
			damageTaken *= ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SHOCK_SHOTS][shockShotsResearchLevel].values["room_damage_factor"];
		}

		float currentHp = status.currentHp;
		status.currentHp -= damageTaken;
		// Hit points are clamped at 0, so later hits cannot push them below zero.
		status.currentHp = Mathf.Max(0, status.currentHp);

		// Destruction runs only on the hit that moves hit points to 0 while the room is not
		// flagged destroyed. Example: a room already at 0 keeps the same value, so another hit
		// does not destroy it twice.
		if (status.currentHp <= 0 && !Room.data.destroyed && currentHp != status.currentHp)
		{
			Destruction();

			// After an ability room falls, the ship is flagged as having no usable abilities
			// unless some living ability room matches the room type of an active hero. The break
			// leaves only the hero loop, which is enough because allDead is already false.
			if (Room.data.roomType.IsAbility())
			{
				bool allDead = true;
				List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

				foreach (Room otherRoom in Room.ParentShip.Rooms)
				{
					foreach (Hero otherHero in heroes)
					{
						if (otherRoom.data.roomType.IsAbility() && !otherRoom.FightRoom.IsDestroyed && otherRoom.data.roomType == otherHero.GetRoomType())
						{
							allDead = false;
							break;
						}
					}
				}

				Room.ParentShip.FightShip.AllUseableAbilitiesDestroyed = allDead;
			}
		}

		// Every non-bridge hit passes damage × TransferToBridgeFactor to the bridge without
		// floating text, even when this room is already at 0. The bridge applies its own
		// hullbreaker factor. Example: 100 damage × 0.2 sends 20 before that factor.
		if (Room.data.roomType != RoomType.BRIDGE)
		{
			Room.ParentShip.Bridge.FightRoom.Damage(damageTaken * TransferToBridgeFactor, false, false, true, 1);
		}

		UpdateHealthBar();

		int roundedDamageTaken = Mathf.RoundToInt(damageTaken);
		// Shows text only for damage that rounds above 0, when requested and while the game is
		// running. Overcharge above 1.8 doubles the font and adds a glow; above 1.3 it scales the
		// font by 1.5, so 20 becomes 30.
		if (roundedDamageTaken > 0 && showDamages && !FightController.Instance.Gameover)
		{
			int fontSize = floatingTextFontSize;
			Color? glowColor = null;
			if (overCharge > 1.8f)
			{
				fontSize = floatingTextFontSize * 2;
				glowColor = CommonUi.Instance.floatingTextOverchargeGlowColor;
			}
			else if (overCharge > 1.3f)
			{
				fontSize = (int)(floatingTextFontSize * 1.5f);
			}

			CommonUi.Instance.MakeFloatingText(Room.Center, roundedDamageTaken.ToString(), floatingTextDamgeColor, floatingTextSpeed, fontSize, isCritical, true, glowColor);
		}

		if (reportInCombatLog)
		{
			CombatLog.Instance.Log(CombatLog.EventType.DAMAGE, Room.ParentShip.isPlayer, string.Format("{0} dmg:{1}", Room.data.roomId, damageTaken));
		}

		return IsDestroyed;
	}

	/// <summary>
	/// Plays the destroyed state: it refreshes model and icon, hides the crosshair, drops the
	/// charge, plays the pooled effect and shake, turns off lights, moves the crew elsewhere,
	/// recomputes module bonuses and, on the player ship, tells the fight controller.
	/// </summary>
	void Destruction()
	{
		Room.UpdateModel();

		if (Room.TargetCrosshair != null)
		{
			Room.TargetCrosshair.SetActive(false);
		}

		charge = 0;

		GameObject effectGo;

		if (Room.data.roomType == RoomType.BRIDGE)
		{
			effectGo = ObjectPoolManager.Instance.Get(bridgeDestrutionEffect.gameObject);
			CameraControl.Instance.PlayBridgeDestroyedShake();
			audioSource.PlayOneShot(bridgeDescrutionSound);
		}
		else
		{
			effectGo = ObjectPoolManager.Instance.Get(roomDestrutionEffect.gameObject);
			CameraControl.Instance.PlayRoomDestroyedShake();
			audioSource.PlayOneShot(roomDescrutionSound);
		}

		ParticleSystem effect = effectGo.GetComponent<ParticleSystem>();
		effect.transform.position = Room.Center;

		// The effect is moved to the room centre and parented under the room while keeping its
		// world position. It goes back to the pool after its duration.
		effect.transform.SetParent(Room.transform, true);

		effect.Play();


		// Raising the render queue by one draws this effect's material after others in its queue.
		effect.GetComponent<Renderer>().material.renderQueue += 1;
		ObjectPoolManager.Instance.ResetDelayed(effectGo, effect.duration);

		Room.UpdateAbilityIcon();

		SetLights(false);

		if (crewHero != null)
		{
			Room.ParentShip.FightShip.CrewManager.Reassign(crewHero);
		}

		if (Room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
			Room.SetModuleBonuses();
		}

		if (Room.ParentShip.isPlayer)
		{
			FightController.Instance.RoomDestroyed(Room);
		}

		CombatLog.Instance.Log(CombatLog.EventType.DESTROY, Room.ParentShip.isPlayer, Room.data.roomId);
	}

	/// <summary>
	/// Brings a destroyed room back with 1 hit point and lights on; a room that is still alive is
	/// left unchanged.
	/// </summary>
	public void Revive()
	{
		if (IsDestroyed)
		{
			status.currentHp = 1;
			Room.data.destroyed = false;
			Room.UpdateModel();
			Room.UpdateAbilityIcon();

			SetLights(true);
		}
	}

	/// <summary>
	/// Healing is clamped at max hit points, but the text total adds the full requested amount.
	/// Example: at 95 of 100, healing 10 sets 100 and adds 10 to cumulatedHeal.
	/// </summary>
	public void Heal(float heal, bool showText)
	{
		status.currentHp = Mathf.Min(status.maxHp, status.currentHp + heal);
		UpdateHealthBar();

		if (showText)
		{
			cumulatedHeal += heal;
		}
	}

	/// <summary>
	/// After a show, UpdateHealthBar decides again, so a room at full health or destroyed ends with
	/// its bar hidden anyway.
	/// </summary>
	public void ShowHealthBar(bool show)
	{
		if (healthBarGo != null)
		{
			healthBarGo.SetActive(show);
		}

		if (show)
		{
			UpdateHealthBar();
		}
	}

	/// <summary>
	/// The bar is visible only while the room is damaged but alive, and it shows current/max. It
	/// needs the objects from InitFloaters.
	/// </summary>
	void UpdateHealthBar()
	{
		if (status.currentHp < status.maxHp && !IsDestroyed)
		{
			if (!healthBarGo.activeSelf)
			{
				healthBarGo.SetActive(true);
			}

			float sliderValue = status.currentHp / status.maxHp;
			healthBar.value = sliderValue;
		}
		else
		{
			if (healthBarGo.activeSelf)
			{
				healthBarGo.SetActive(false);
			}
		}

		if (Room.data.roomType == RoomType.BRIDGE)
		{
			FightUi.Instance.UpdateBridgeHealthBar(this);
		}
	}

	/// <summary>
	/// Works only while the room is damaged. It sums per-tick healing from leader traits of heroes
	/// whose own rooms are crewed and working, plus this crew's room trait, then creates, updates
	/// or ends one repair effect.
	/// </summary>
	void CheckForHealerAndApplyHealing()
	{
		if (CurrentHp < MaxHp)
		{
			bool isPercent = true;
			float healOverTime = 0;

			List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

			foreach (Hero otherHero in heroes)
			{
				if (otherHero.GetAssignedRoom() == null || otherHero.GetAssignedRoom().FightRoom.crewHero == null || !otherHero.GetAssignedRoom().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork())
				{
					continue;
				}

				Trait[] traits = otherHero.GetTraits();
				int traitIndex = 0;
				foreach (Trait otherHeroTrait in traits)
				{
					if (otherHeroTrait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS)
					{
						UpgradeValue.RoomUpgradeValue[] upgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(otherHero.GetAssignedRoom().data.roomType).upgradeValues;
						int basePercent = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[upgradeValues[otherHero.GetAssignedRoom().data.upgradeLevel].requirement];
						// Each term is (basePercent + values[0] × skill) × values[1], with
						// basePercent taken from the fight settings for the requirement of the
						// healer room's upgrade. Example: (2 + 0.1 × 30) × 0.5 = 2.5.
						healOverTime += ((basePercent + otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1] * otherHero.GetSkill(0)) * otherHeroTrait.values[1][otherHero.GetTraitLevels()[traitIndex] - 1]);
					}

					traitIndex++;
				}
			}

			if (crewHero != null)
			{
				Trait[] traits = crewHero.Hero.GetTraits();
				int traitIndex = 0;
				foreach (Trait roomTrait in traits)
				{
					if (roomTrait.type == TraitType.HEALTH_PER_SECOND_ROOM && crewHero.IsCurrentlyInRoomAndCanWork())
					{
						UpgradeValue.RoomUpgradeValue[] upgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType).upgradeValues;
						int basePercent = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[upgradeValues[Room.data.upgradeLevel].requirement];

						healOverTime += ((basePercent + roomTrait.values[0][crewHero.Hero.GetTraitLevels()[traitIndex] - 1] * crewHero.Hero.GetSkill(0)) * roomTrait.values[1][crewHero.Hero.GetTraitLevels()[traitIndex] - 1]);
						// Once this crew's own room trait applies, the whole sum is passed as a
						// flat amount instead of a percentage.
						isPercent = false;
					}

					traitIndex++;
				}
			}

			if (healOverTime > 0)
			{
				if (currentHealEffect == null)
				{
					currentHealEffect = gameObject.AddComponent<RepairAbilityEffect>();
					// The effect is created with a duration of 10000 and then kept alive by
					// updating its amount; when the total drops to 0, a duration of -1 ends it and
					// the reference is dropped.
					currentHealEffect.Init(this, 10000, healOverTime, isPercent);
				}
				else
				{
					currentHealEffect.amount = healOverTime;
					currentHealEffect.SetHealType(isPercent);
				}
			}
			else if (currentHealEffect != null)
			{
				currentHealEffect.duration = -1;
				currentHealEffect = null;
			}
		}
	}

	/// <summary>
	/// Spends a full charge on the room's ability. Without one it only warns and keeps the charge.
	/// Every branch except turret and repair reads crewHero.Hero, so those rooms need crew.
	/// </summary>
	public void Shoot(Vector3 destination)
	{
		if (!IsCharged)
		{
			Debug.LogWarning("Trying to shoot from a non charged room");
			return;
		}

		FightRoom targetedRoom = null;

		// For rooms that use projectiles, an aim point inside an enemy room snaps to that room's
		// centre and makes it the target.
		if (Room.data.roomType.UsesProjectiles())
		{
			Room targetRoom = Room.ParentShip.otherShip.GetRoomAtPosition(destination);

			if (targetRoom != null)
			{
				targetedRoom = targetRoom.FightRoom;
				destination = targetRoom.Center;
			}
		}

		switch (Room.data.roomType)
		{
			case RoomType.LASER:
				TraitType heroTypeLaser = crewHero.Hero.GetTraitType();
				switch (heroTypeLaser)
				{
					case TraitType.LASER:
						// FireOneProjectile arguments are: destination, target, radius, delay,
						// whether it collides with shields, damage over time, whether it resets on
						// hit, effect type, and the charge used for overcharge.
						StartCoroutine(FireOneProjectile(destination, targetedRoom, 0, 0, true, false, true, TraitType.LASER, charge));
						break;
					case TraitType.LASERPROTON:
						StartCoroutine(FireOneProjectile(destination, targetedRoom, 0, 0, true, false, true, TraitType.LASERPROTON, charge));
						break;
					case TraitType.LASERGAMMARAY:
						// Gamma and delta rays are the laser shots that do not reset on hit.
						StartCoroutine(FireOneProjectile(destination, targetedRoom, 0, 0, true, false, false, TraitType.LASERGAMMARAY, charge));
						break;
					case TraitType.LASERDELTARAY:
						StartCoroutine(FireOneProjectile(destination, targetedRoom, 0, 0, true, false, false, TraitType.LASERDELTARAY, charge));
						break;
					default:
						throw new Exception("Cannot find this traitType for the laser: " + heroTypeLaser);

				}
				break;
			case RoomType.ROCKET:
				TraitType heroTypeRocket = crewHero.Hero.GetTraitType();
				switch (heroTypeRocket)
				{
					case TraitType.ROCKET:
						float radius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						// A plain rocket is an area shot with no single target, sized by the
						// upgrade radius.
						StartCoroutine(FireOneProjectile(destination, null, radius, 0, false, false, true, TraitType.ROCKET, charge));

						break;
					case TraitType.ROCKETQUANTUMBARRAGE:
					case TraitType.ROCKETSTRINGBARRAGE:
						Trait rocketBarrage = crewHero.Hero.getSpecialAbilityTrait();
						// Barrage: values[2] scales the blast radius, values[3] sets the scatter
						// and values[1] the missile count. Each missile lands at a random point,
						// finds its own target and leaves 0.1 s after the previous one; 5 missiles
						// leave at 0, 0.1, 0.2, 0.3 and 0.4 s.
						float rocketBarrageRadius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius * rocketBarrage.values[2][crewHero.Hero.GetTraitLevels()[rocketBarrage.GetTraitIndex()] - 1];
						float rocketBarrageMissileRadius = rocketBarrage.values[3][crewHero.Hero.GetTraitLevels()[rocketBarrage.GetTraitIndex()] - 1];
						int QNumberOfMissiles = (int)rocketBarrage.values[1][crewHero.Hero.GetTraitLevels()[rocketBarrage.GetTraitIndex()] - 1];
						for (int i = 0; i < QNumberOfMissiles; i++)
						{

							Vector2 ul = UnityEngine.Random.insideUnitCircle * rocketBarrageMissileRadius;
							// The 2D random offset is placed on the x and z axes, so the height of
							// the aim point is kept.
							Vector3 newPosition = new Vector3(destination.x + ul.x, destination.y, destination.z + ul.y);

							Room rocketBarrageTargetRoom = Room.ParentShip.otherShip.GetRoomAtPosition(newPosition);
							if (rocketBarrageTargetRoom != null)
							{
								targetedRoom = rocketBarrageTargetRoom.FightRoom;
							}
							else
							{
								targetedRoom = null;
							}
							StartCoroutine(FireOneProjectile(newPosition, targetedRoom, rocketBarrageRadius, (0.1f * i), false, false, true, heroTypeRocket, charge));

						}

						break;
					case TraitType.ROCKETDISRUPTORTORPEDO:
						// The torpedo aims 0.3 higher, deals damage over time, does not reset on
						// hit and has no single target.
						Vector3 higher = new Vector3(0f, 0.3f, 0);
						float DTradius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						StartCoroutine(FireOneProjectile(destination + higher, null, DTradius, 0, false, true, false, TraitType.ROCKETDISRUPTORTORPEDO, charge));
						break;
					default:
						throw new Exception("Cannot find this traitType for the rocket: " + heroTypeRocket);
				}
				break;
			case RoomType.EMP:
				TraitType heroTypeEmp = crewHero.Hero.GetTraitType();
				switch (heroTypeEmp)
				{
					case TraitType.EMP:
						float empRadius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						StartCoroutine(FireOneProjectile(destination, null, empRadius, 0, false, false, true, TraitType.EMP, charge));

						break;
					case TraitType.EMPBLACKHOLE:
						float empblackholeRadius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						// Black hole: same EMP radius, but it deals damage over time.
						StartCoroutine(FireOneProjectile(destination, null, empblackholeRadius, 0, false, true, true, TraitType.EMPBLACKHOLE, charge));
						break;
					default:
						throw new Exception("Cannot find this traitType for the emp: " + heroTypeEmp);

				}

				break;
			case RoomType.PLASMA:
				TraitType heroTypePlasma = crewHero.Hero.GetTraitType();
				switch (heroTypePlasma)
				{
					case TraitType.PLASMA:
						// Plasma fires numberOfShots shots scattered within the upgrade radius;
						// each shot hits shields and finds the room under its own point.
						float radius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						int numberOfShots = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots;
						for (int i = 0; i < numberOfShots; i++)
						{

							Vector2 u = UnityEngine.Random.insideUnitCircle * radius;
							Vector3 newPosition = new Vector3(destination.x + u.x, destination.y, destination.z + u.y);

							Room plasmaTargetRoom = Room.ParentShip.otherShip.GetRoomAtPosition(newPosition);
							if (plasmaTargetRoom != null)
							{
								targetedRoom = plasmaTargetRoom.FightRoom;
							}
							else
							{
								targetedRoom = null;
							}
							StartCoroutine(FireOneProjectile(newPosition, targetedRoom, 0, (0.1f * i), true, false, true, TraitType.PLASMA, charge));
						}

						break;
					case TraitType.PLASMASUPERNOVACANNON:
					case TraitType.PLASMASHURIKEN:
						float PSradius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						Trait plasmaSpecial = crewHero.Hero.getSpecialAbilityTrait();
						int PSnumberOfShots = (int)plasmaSpecial.values[1][crewHero.Hero.GetTraitLevels()[plasmaSpecial.GetTraitIndex()] - 1];
						// Specials add the trait's values[1] shots to the table count. Example: 3
						// + 2 gives 5 shots, spaced 0.1 s apart.
						for (int i = 0; i < ((RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots) + PSnumberOfShots); i++)
						{

							Vector2 u = UnityEngine.Random.insideUnitCircle * PSradius;
							Vector3 newPosition = new Vector3(destination.x + u.x, destination.y, destination.z + u.y);

							Room plasmaTargetRoom = Room.ParentShip.otherShip.GetRoomAtPosition(newPosition);
							if (plasmaTargetRoom != null)
							{
								targetedRoom = plasmaTargetRoom.FightRoom;
							}
							else
							{
								targetedRoom = null;
							}
							StartCoroutine(FireOneProjectile(newPosition, targetedRoom, 0, (0.1f * i), true, false, true, heroTypePlasma, charge));
						}

						break;
					case TraitType.PLASMATACHYONBEAM:
						float PTradius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						Trait PTplasmaSpecial = crewHero.Hero.getSpecialAbilityTrait();
						// Tachyon beam widens the scatter by the trait's values[2] factor as well
						// as adding shots.
						float PTspecMultiplier = PTplasmaSpecial.values[2][crewHero.Hero.GetTraitLevels()[PTplasmaSpecial.GetTraitIndex()] - 1];
						float PTspecRadius = PTradius * PTspecMultiplier;
						int PTspecNumberOfShots = (int)PTplasmaSpecial.values[1][crewHero.Hero.GetTraitLevels()[PTplasmaSpecial.GetTraitIndex()] - 1];

						for (int i = 0; i < ((RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots) + PTspecNumberOfShots); i++)
						{

							Vector2 u = UnityEngine.Random.insideUnitCircle * PTspecRadius;
							Vector3 newPosition = new Vector3(destination.x + u.x, destination.y, destination.z + u.y);

							Room plasmaTargetRoom = Room.ParentShip.otherShip.GetRoomAtPosition(newPosition);
							if (plasmaTargetRoom != null)
							{
								targetedRoom = plasmaTargetRoom.FightRoom;
							}
							else
							{
								targetedRoom = null;
							}
							StartCoroutine(FireOneProjectile(newPosition, targetedRoom, 0, (0.1f * i), true, false, true, heroTypePlasma, charge));
						}

						break;
					default:
						throw new Exception("Cannot find this traitType for the Plasma: " + heroTypePlasma);
				}
				break;

			case RoomType.SHIELD:

				TraitType heroTypeShield = crewHero.Hero.GetTraitType();
				switch (heroTypeShield)
				{
					case TraitType.SHIELD:
						// A basic-shield crew switches a graviton shield back to basic once that
						// shield is below 1 hit point.
						if (Room.ParentShip.FightShip.ActiveShield.shieldType == Shield.ShieldType.GRAVITON && Room.ParentShip.FightShip.ActiveShield.CurrentShieldHps < 1f)
						{
							Room.ParentShip.FightShip.switchShield(Shield.ShieldType.BASIC);
						}

						break;
					case TraitType.SHIELDGRAVITON:

						// Graviton switches the shield and heals every living room of this ship by
						// a percentage over one cooldown period: (basePercent + values[1] × skill)
						// × values[2].
						Room.ParentShip.FightShip.switchShield(Shield.ShieldType.GRAVITON);

						Trait shieldEffects = crewHero.Hero.getSpecialAbilityTrait();

						float healDuration = GetFinalCooldownTime();

						UpgradeValue.RoomUpgradeValue[] upgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType).upgradeValues;

						int basePercent = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[upgradeValues[Room.data.upgradeLevel].requirement];

						float amountToHeal = ((basePercent + shieldEffects.values [1] [crewHero.Hero.GetTraitLevels () [shieldEffects.GetTraitIndex ()] - 1] * crewHero.Hero.GetSkill (0)) * shieldEffects.values[2][crewHero.Hero.GetTraitLevels()[shieldEffects.GetTraitIndex()] - 1]);

						foreach (Room otherRoom in Room.ParentShip.Rooms)
						{
							if (!otherRoom.FightRoom.IsDestroyed)
							{
								otherRoom.FightRoom.gameObject.AddComponent<RepairAbilityEffect>().Init(otherRoom.FightRoom, healDuration, amountToHeal, true);
							}

						}
						break;

					default:
						throw new Exception("Cannot find this traitType for the Shield: " + heroTypeShield);
				}

				// Both shield branches then charge the active shield by GetFinalShieldHp × the
				// overcharge factor for the current charge.
				float overchargeFactorShield = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime(Charge);
				Room.ParentShip.FightShip.ActiveShield.Charge(GetFinalShieldHp(crewHero != null ? crewHero.Hero : null) * overchargeFactorShield);
				break;
			case RoomType.REPAIR_STATION:

				// Repair aims at this room's own ship. It adds a flat repair effect to the room at
				// the point, and crew adds the commander factor to the amount.
				Room targetRoom = Room.ParentShip.GetRoomAtPosition(destination);

				if (targetRoom != null)
				{
					targetedRoom = targetRoom.FightRoom;

					UpgradeValue.RepairRoomUpgradeValue upgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RepairRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel);
					float duration = (float)upgradeValue.repairDuration;
					float amount = (float)upgradeValue.repairAmount;

					if (crewHero != null)
					{
						amount += (float)upgradeValue.commander_damage_factor;
					}

					targetedRoom.gameObject.AddComponent<RepairAbilityEffect>().Init(targetedRoom, duration, amount, false);
				}
				break;
			case RoomType.TURRET:
				// A turret shot uses a fixed charge of 1, so it gets no overcharge. Other living
				// turret rooms then get staggered charges rank/n. Example: with 3 living turrets,
				// the other two get 1/3 and 2/3, while this one is reset to 0 below.
				StartCoroutine(FireOneProjectile(destination, targetedRoom, 0, 0, false, false, true, TraitType.TURRET, 1));

				int nbTurrets = 0;
				List<FightRoom> turrets = new List<FightRoom>();

				foreach (Room room in Room.ParentShip.Rooms)
				{
					if (room.data.roomType.GetCategory() == RoomCategory.TURRET && !room.FightRoom.IsDestroyed)
					{
						nbTurrets++;
						turrets.Add(room.FightRoom);
					}
				}

				int rank = 1;
				foreach (FightRoom turret in turrets)
				{
					if (turret != this)
					{
						turret.Charge = (float)rank / (float)nbTurrets;
						rank++;
					}
				}

				break;
			default:
				throw new TitanException("Undefined behaviour for ability " + Room.data.roomType, -1);
		}

		// The logged damage is the cached value before overcharge and crit; the target is X when
		// no room was hit.
		CombatLog.Instance.Log(CombatLog.EventType.SHOOT, Room.ParentShip.isPlayer, Room.data.roomId + " fires dmg:" + damage + ", dest:" + destination + ", tgt:" + (targetedRoom != null ? targetedRoom.Room.data.roomId : "X"));

		// Charge is cleared after every successful shot, so the room starts its next cooldown from
		// zero.
		charge = 0;
		SetLights(false);

		FightController.Instance.StartFight("RoomShot");

		FightUi.Instance.reviveStartTime = 0;

	}

	/// <summary>
	/// Crit chance = (base chance + own crit trait + leader crit traits) × module bonus. Example:
	/// (0.05 + 0.1 + 0.05) × 1 = 0.2. The parameter hides the field, and crewHero.Hero is read, so
	/// a null argument cannot be handled.
	/// </summary>
	public double GetCritChance(CrewHero crewHero)
	{
		double critBonus = 0;

		List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

		foreach (Hero otherHero in heroes)
		{
			Trait[] traits = otherHero.GetTraits();
			int traitIndex = 0;
			foreach (Trait otherHeroTrait in traits)
			{
				if (crewHero != null && crewHero.IsCurrentlyInRoomAndCanWork() && otherHeroTrait.type == TraitType.LEADER_CRIT_CHANCE_ALL)
				{
					critBonus += otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1];
				}

				traitIndex++;
			}
		}

		double heroBonus = 0;
		Trait[] heroTraits = crewHero.Hero.GetTraits();
		int heroTraitIndex = 0;
		foreach (Trait heroTrait in heroTraits)
		{
			if (heroTrait.type == TraitType.BONUS_CRIT_CHANCE)
			{
				heroBonus += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTraitIndex] - 1];
			}

			heroTraitIndex++;
		}

		return ((GameSettingsManager.Instance.GetCritChance() + heroBonus + critBonus) * Room.ModuleBonuses.critChance);
	}

	/// <summary>
	/// Crit multiplier = base crit factor from settings + BONUS_CRIT_DAMAGE values[0] + gamma or
	/// delta ray values[1]. Example: 1.5 + 0.2 = 1.7.
	/// </summary>
	public double GetCritDamage(CrewHero crewHero)
	{

		Trait[] heroTraits = crewHero.Hero.GetTraits();
		double heroBonus = 0;

		foreach (Trait heroTrait in heroTraits)
		{
			switch (heroTrait.type)
			{
				case TraitType.BONUS_CRIT_DAMAGE:
					heroBonus += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTrait.GetTraitIndex()] - 1];
					break;
				case TraitType.LASERGAMMARAY:
				case TraitType.LASERDELTARAY:
					heroBonus += heroTrait.values[1][crewHero.Hero.GetTraitLevels()[heroTrait.GetTraitIndex()] - 1];
					break;
			}
		}

		return (GameSettingsManager.Instance.GetCritDamageFactor() + heroBonus);
	}

	/// <summary>
	/// Launches one shot after its delay. The damage cached at launch time is scaled by overcharge
	/// and crit. The projectile is parented under this room and kept inactive while it is placed.
	/// </summary>
	IEnumerator FireOneProjectile(Vector3 destination, FightRoom target, float radius, float waitTime, bool collideWithShield, bool isDamageOverTime, bool resetGameObjectOnHit, TraitType effectType, float chargeTime)
	{
		yield return new WaitForSeconds(waitTime);

		float overchargeFactor = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime(chargeTime);

		bool isTurret = Room.data.roomType.GetCategory() == RoomCategory.TURRET;

		if (crewHero != null || isTurret)
		{
			Projectile projectile = Room.ParentShip.FightShip.GetProjectile(Room.data.roomType, isTurret ? TraitType.TURRET : crewHero.Hero.GetTraitType());
			projectile.transform.parent = transform;
			projectile.gameObject.SetActive(false);
			projectile.transform.position = Room.ParentShip.FightShip.GetWeaponSource(Room.data.roomType, Room.data.roomType.GetCategory() != RoomCategory.TURRET ? crewHero.Hero.GetTraitType() : TraitType.TURRET);
			projectile.transform.rotation = Quaternion.identity;
			projectile.gameObject.SetActive(true);

			// These effect types override projectile speed, and the torpedo also sets its arc
			// height.
			if (effectType == TraitType.ROCKETDISRUPTORTORPEDO)
			{
				projectile.maxHeight = 12;
				projectile.speed = 20;
			}
			else if (effectType == TraitType.LASERGAMMARAY || effectType == TraitType.LASERDELTARAY)
			{
				projectile.speed = 60;
			}
			else if (effectType == TraitType.LASERPROTON)
			{
				projectile.speed = 30;
			}

			int projectileDamage = damage;  //copy so we can modify it locally
			float overchargeFactorSpecial = 1;

			// EMP keeps its damage and passes the overcharge as a separate factor. Other types
			// multiply damage and truncate it. Example: 100 × 1.5 = 150, and a crit of 2 gives
			// 300.
			if (Room.data.roomType == RoomType.EMP)
			{
				overchargeFactorSpecial = overchargeFactor;
			}
			else
			{
				projectileDamage = (int)(projectileDamage * overchargeFactor);
			}

			bool isCritical = false;

			if (crewHero != null)
			{
				double critChance = GetCritChance(crewHero);
				if (UnityEngine.Random.value <= critChance)
				{
					isCritical = true;
					projectileDamage = (int)(projectileDamage * GetCritDamage(crewHero));
				}
			}

			projectile.Init(projectileDamage, this, destination, target, radius, isCritical, collideWithShield, isDamageOverTime, resetGameObjectOnHit, effectType, crewHero, overchargeFactorSpecial, overchargeFactor);
		}

		// The ship's shoot effect plays for every launched shot, so crewed and turret rooms both
		// show their fire.
		if (crewHero != null || Room.data.roomType.GetCategory() == RoomCategory.TURRET)
		{
			Room.ParentShip.FightShip.ShootEffect(Room.data.roomType, destination, Room.data.roomType.GetCategory() != RoomCategory.TURRET ? crewHero.Hero.GetTraitType() : TraitType.TURRET);
		}
	}

	/// <summary>
	/// Adds elapsed time as a fraction of the final cooldown and caps it at the maximum overcharge.
	/// Example: a 4 s cooldown and 0.02 s frame add 0.005. Lights turn on above 1.
	/// </summary>
	public void AddCharge(float time)
	{
		if (!CanWork || IsDisabled)
		{
			return;
		}

		charge += time / GetFinalCooldownTime();
		charge = Math.Min(charge, GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeTime());

		SetLights(charge > 1);
	}

	/// <summary>
	/// Cooldown = ChargeTime × module cooldown factor × (1 − leader and own reductions). Example:
	/// 10 × 1 × (1 − 0.1 − 0.15) = 7.5 s. Reductions count only with crew.
	/// </summary>
	public float GetFinalCooldownTime()
	{
		float allHeroesBonus = 0;
		float heroBonus = 0;

		if (crewHero != null)
		{
			List<Hero> heroes = Room.ParentShip.GetActiveHeroes();

			foreach (Hero otherHero in heroes)
			{
				Trait[] traits = otherHero.GetTraits();
				int traitIndex = 0;
				foreach (Trait otherHeroTrait in traits)
				{
					if (crewHero.IsCurrentlyInRoomAndCanWork() && otherHeroTrait.type == TraitType.LEADER_COOLDOWN_REDUCTION_ALL)
					{
						allHeroesBonus += otherHeroTrait.values[0][otherHero.GetTraitLevels()[traitIndex] - 1];
					}

					traitIndex++;
				}
			}

			Trait[] heroTraits = crewHero.Hero.GetTraits();
			int heroTraitIndex = 0;
			foreach (Trait heroTrait in heroTraits)
			{
				if (heroTrait.type == TraitType.BONUS_COOLDOWN_REDUCTION)
				{
					heroBonus += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTraitIndex] - 1];
				}

				heroTraitIndex++;
			}
		}

		return ChargeTime * Room.ModuleBonuses.cooldown * (1 - allHeroesBonus - heroBonus);
	}

	public void FullCharge()
	{
		charge = 1;
		SetLights(true);
	}

	/// <summary>
	/// Estimated seconds to readiness: remaining fraction × cooldown, plus remaining disabled time,
	/// plus the crew's travel time when it is not yet in place. With no crew or a destroyed room,
	/// it gives float.MaxValue.
	/// </summary>
	public float FullyChargedIn()
	{
		if (crewHero == null || IsDestroyed)
		{
			return float.MaxValue;
		}

		float chargeTime = charge < 1 ? ((1 - charge) * GetFinalCooldownTime()) : 0;

		if (DisabledUntil > Time.time) //extra time later
		{
			chargeTime += (DisabledUntil - Time.time);
		}

		if (!crewHero.IsCurrentlyInRoomAndCanWork())
		{
			chargeTime += crewHero.GetTimeUntilArrivedAtTarget();
		}

		return chargeTime;
	}

	/// <summary>
	/// Overrides the cached damage until the next UpdateExternalInfluence recomputes it.
	/// </summary>
	public void TutoSetDamage(int damageIn)
	{
		damage = damageIn;
	}

	/// <summary>
	/// Sets max and current hit points together, so the room is at full health with the given
	/// value.
	/// </summary>
	public void TutoSetMaxHp(int maxHp)
	{
		status.maxHp = maxHp;
		status.currentHp = maxHp;
	}

	void SetLights(bool on)
	{
		// Rooms whose model has no warning-lights child skip every light change.
		if (lights == null)
		{
			return;
		}

		lights.SetActive(on);
	}

	/// <summary>
	/// The heal total is rounded before healing is refreshed. A total that rounds to 0, such as
	/// 0.4, is kept and grows until it shows.
	/// </summary>
	public override void TriggerAtInterval()
	{
		int roundedHeal = Mathf.RoundToInt(cumulatedHeal);
		CheckForHealerAndApplyHealing();

		if (roundedHeal > 0)
		{
			CommonUi.Instance.MakeFloatingText(Room.Center, roundedHeal.ToString(), floatingTextHealColor, floatingTextSpeed, floatingTextFontSize, false, false);
			cumulatedHeal = 0;
		}
	}
}
