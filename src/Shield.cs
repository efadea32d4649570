/*
 * Runs a ship's energy shield. Init sets the depletion rate, sizes the mesh to the ship floor,
 * computes maximum HP from the shield rooms and builds material property blocks. Enemy projectiles
 * that enter the trigger hit the shield while it has at least 1 HP. TakeDamage absorbs part of a
 * hit and returns the rest, Charge adds HP up to the maximum, and Update drains HP in proportion
 * to what is left, fading the shield's alpha by the HP ratio. Every HP change that calls
 * UpdateShieldHealthBar reports the ratio to the fight UI for the player or the enemy bar.
 */
using System;
using ExtensionMethods;
using UnityEngine;

public class Shield : MonoBehaviour
{
	public enum ShieldType
    {
		BASIC,
		GRAVITON
    }

	public AudioClip chargeSound;
	[Tooltip("Percent / seconds")]
	public float depletionRate;
	public AudioClip[] impactSounds;

	private AudioSource audioSource;
	private float maxShieldHps = 0;
	private MeshRenderer shieldMesh;
	private FightRoom[] shieldRooms;
	private Ship ship;

    // For Basic Shields
    public Color basicShieldRimColorValue;
    public Color basicShieldInnerTint;
    public Color basicShieldOuterTint;
    // For Graviton Shields
    public Color gravitonShieldRimColorValue;
    public Color gravitonShieldInnerTint;
    public Color gravitonShieldOuterTint;
    public Color gravitonShieldAnimationColor;

    private MaterialPropertyBlock BasicShieldMaterialBlock;
    private MaterialPropertyBlock GravitonShieldMaterialBlock;
    // End of PropertyBlocks for shield types

    public float CurrentShieldHps { get; set; } = 0;
	/// <summary>
	/// Fraction of maximum HP left, used both for the UI bar and as shader alpha.
	/// </summary>
	public float CurrentRatio => (CurrentShieldHps / maxShieldHps);

	public ShieldType shieldType { get; private set; }
	public void Init(Ship shipIn, ShieldType type)
    {
        shieldType = type;
        ship = shipIn;
        depletionRate = GameSettingsManager.Instance.GameSettings.fightSettings.shieldDepletionRate;
        int megashieldsCurrentLevel = ship.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.MEGASHIELDS];
        // The MEGASHIELDS research level adds its "depletion_rate" value to the base, e.g. base 5
        // plus 2 gives 7 percent per second.
        depletionRate += ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.MEGASHIELDS][megashieldsCurrentLevel].values["depletion_rate"];
        shieldMesh = GetComponent<MeshRenderer>();
		shieldMesh.enabled = true;
        shieldRooms = ship.GetShieldRooms();
		CurrentShieldHps = 0;
		// Needs shieldRooms, which is filled just above.
		UpdateMaxShieldHps();
		FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);
        InitialisePropertyBlocksForShields();

        audioSource = GetComponent<AudioSource>();

        // fit room
        var roomBounds = ship.FloorBounds;
        var meshBounds = shieldMesh.bounds;
        var roomExtens = roomBounds.extents;
        var meshExtens = meshBounds.extents;
        // Per-axis ratio of floor to mesh extents, e.g. floor x extent 4 and mesh x extent 2
        // doubles the x scale.
        var scaleDimensions = new Vector3(roomExtens.x / meshExtens.x, roomExtens.y / meshExtens.y, roomExtens.z / meshExtens.z);
        var localScale = transform.localScale;
        localScale.x *= scaleDimensions.x;
        localScale.y *= scaleDimensions.y;
        localScale.z *= scaleDimensions.z;
        transform.localScale = localScale;
        transform.position = ship.FloorBounds.center;

        // Runs one Update at once so the property block and alpha apply without waiting a frame.
        Update();
    }

    /* Setter method to set PropertyBlock of this Shield Object */
    public void setCurrentPropertyBlock(ShieldType shieldTypeIn)
    {
        // Records the type, so later Update calls keep using the block chosen here.
        shieldType = shieldTypeIn;

        // Set Renderer Property Block for the current shield type
        if (shieldType == ShieldType.BASIC)
        {
            shieldMesh.SetPropertyBlock(BasicShieldMaterialBlock);
        } else if (shieldType == ShieldType.GRAVITON)
        {
            shieldMesh.SetPropertyBlock(GravitonShieldMaterialBlock);
        }
    }
    private void InitialisePropertyBlocksForShields()
    {
        // Blocks are created only once, so a repeated Init keeps the existing ones; alpha starts
        // at the current ratio.
        if (BasicShieldMaterialBlock == null)
        {
            BasicShieldMaterialBlock = new MaterialPropertyBlock();
            Color color = basicShieldRimColorValue;
            color.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_RimColor", color);
            Color cr = basicShieldInnerTint;
            cr.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_InnerTint", cr);
            Color cr1 = basicShieldOuterTint;
            cr1.a = CurrentRatio;
            BasicShieldMaterialBlock.SetColor("_OuterTint", cr1);
        }
        if (GravitonShieldMaterialBlock == null)
        {
            GravitonShieldMaterialBlock = new MaterialPropertyBlock();
            Color color = gravitonShieldRimColorValue;
            color.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_RimColor", color);
            Color cr = gravitonShieldInnerTint;
            cr.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_InnerTint", cr);
            Color cr1 = gravitonShieldOuterTint;
            cr1.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_OuterTint", cr1);
            // Additively visible animation for Graviton
            Color gShieldAnimcol = gravitonShieldAnimationColor;
            gShieldAnimcol.a = CurrentRatio;
            GravitonShieldMaterialBlock.SetColor("_Color", gShieldAnimcol);
            // The graviton block also turns on the shader's additive timed visibility, and Update
            // fades its animation color.
            GravitonShieldMaterialBlock.SetFloat("_AdditiveTimedVisible", 1f);
        }
    }

    private void OnTriggerEnter(Collider other)
	{
		var proj = other.GetComponent<Projectile>();
		 // Shots from this shield's own ship pass through; only enemy shots are stopped.
		 bool IsProjectileShotByEnemy = proj.Owner.Room.ParentShip != ship;
		if (IsProjectileShotByEnemy && CurrentShieldHps >= 1)
        {
			other.GetComponent<Projectile>().HitShield(this);
		}
	}


	/// <returns>Damages left after this step</returns>
	public float TakeDamage(float damages)
	{
		var oldHp = CurrentShieldHps;
		// E.g. 30 HP hit for 50: HP clamps to 0, 30 is used and 20 is returned.
		CurrentShieldHps = Mathf.Max(0, CurrentShieldHps - damages);
		FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);
		audioSource.PlayOneShot(Utils.RandomElement(impactSounds));
		var usedDamages = oldHp - CurrentShieldHps;
		var leftDamages = damages - usedDamages;
		return leftDamages;
	}

	public void Charge(float addedHp)
	{
		// Clamped so charging never exceeds the current maximum.
		CurrentShieldHps = Mathf.Min(CurrentShieldHps + addedHp, maxShieldHps);
		audioSource.PlayOneShot(chargeSound);
	}

	public void UpdateMaxShieldHps()
	{
		maxShieldHps = 0;
		int numberOfShieldStationsConnectedToPower = 0;
		// Counts active heroes whose room type is SHIELD.
		foreach (Hero hero in ship.GetActiveHeroes())
		{
			if (hero.GetRoomType() == RoomType.SHIELD)
			{
				numberOfShieldStationsConnectedToPower++;
			}
		}
		int processedManned = 0;
		for (var i = 0; i < shieldRooms.Length; i++)
		{
			if (shieldRooms[i].IsDestroyed)
			{
				continue;
			}
			// Destroyed rooms are skipped. Each other room adds its final shield HP, from its
			// crewed hero or null, times the maximum overcharge value.
			maxShieldHps += shieldRooms[i].GetFinalShieldHp(shieldRooms[i].crewHero != null ? shieldRooms[i].crewHero.Hero : null) * GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeValue();

			processedManned++;
			// Stops once the processed rooms outnumber the counted heroes, so count plus one rooms
			// contribute: with 0 heroes the first live room adds, then the loop breaks.
			if (numberOfShieldStationsConnectedToPower < processedManned)
			{
				break;
			}
		}
		// Lowers current HP if the maximum shrank, e.g. when a shield room is destroyed.
		CurrentShieldHps = Mathf.Min(CurrentShieldHps, maxShieldHps);
        FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);
		if (maxShieldHps == 0)
        { 
			// With no capacity the whole shield object is deactivated.
			gameObject.SetActive(false);
		}
	}

    internal void Update()
    {


        if (ship == null)
        {
            return;
        }
        var oldHp = CurrentShieldHps;
        // Drains depletionRate percent of the current HP per second, e.g. 100 HP at rate 10 over
        // 0.1 s loses 1 HP, so the decay slows as HP falls.
        CurrentShieldHps -= Time.deltaTime * depletionRate * (CurrentShieldHps / 100);
        CurrentShieldHps = Mathf.Max(CurrentShieldHps, 0);

        if (CurrentShieldHps != oldHp)
        {
            FightUi.Instance.UpdateShieldHealthBar(CurrentRatio, ship.isPlayer);
        }

        // Determine the shield type based on shieldType and fetch given parameters for respective shield Type
        MaterialPropertyBlock materialPropertyBlock = shieldType == ShieldType.BASIC ? BasicShieldMaterialBlock : GravitonShieldMaterialBlock;
        // Reads the stored rim color back from the block and changes only its alpha.
        Color color = (Color) materialPropertyBlock.GetVector("_RimColor");
        color.a = CurrentRatio;
        if (shieldType == ShieldType.GRAVITON)
        {
            Color cr1 = (Color)materialPropertyBlock.GetVector("_Color");
            cr1.a = CurrentRatio;
            materialPropertyBlock.SetColor("_Color", cr1);
        }
        materialPropertyBlock.SetColor("_RimColor", color);

        shieldMesh.SetPropertyBlock(materialPropertyBlock);
    }

}
