/*
 * Drives one premium ability button, either the thermal beam or the mega bomb. The button
 * recharges over Ability.speed seconds and shows this with fill masks. It can fire only when
 * charged and when the player has enough premium currency or a stored charge. Shoot snaps the
 * target to an enemy room and starts a coroutine. The thermal beam sweeps a laser across the room,
 * and the mega bomb flies on a parabola and then deals damage in growing rings. Both apply damage
 * through ApplyDamage, which also records the post-shield damage the beam checks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using ExtensionMethods;

public class PremiumAbilityButton : TimedScript, IPointerClickHandler {
	
	public Sprite backgroundActiveSelected;
	public Sprite backgroundActiveUnselected;
	public Sprite backgroundInactiveSelected;
	public Sprite backgroundInactiveUnselected;
	public WobbleParameters chargeReadyEffectParameters;
	public WobbleParameters roomDestroyedEffectParameters;

	private Image buttonDisabled;
	private FightUi fightUi;
	private Image icon;
	private Image iconDisabled;
	private Image background;
	private TextMeshProUGUI priceTag;
	private TextMeshProUGUI chargeCounter;

	private float charge;
	private bool selected;
	private RoomType? previousRoomType;
	/// <summary>
	/// Written on every ApplyDamage call. The thermal beam raycasts for a shield only while this is
	/// exactly zero.
	/// </summary>
	private float damageAfterShield;
	
	public bool IsCharged {
		// Charge is clamped to Ability.speed, so this becomes true once a full recharge has
		// passed.
		get { return charge >= Ability.speed; }
	}
	
	public PremiumAbility Ability {
		get;
		private set;
	}

	public PremiumAbilityType AbilityType {
		get;
		private set;
	}

	public enum PremiumAbilityType{
		THERMALBEAM = 0,
		MEGABOMB = 1
	}

	public bool Selected {
		get {
			return selected;
		}
		set {
			selected = value;
			UpdateBackground();
		}
	}

	public void OnPointerClick (PointerEventData eventData){
		// A click goes to FightUi if the player can afford the cost in premium currency or holds a
		// stored charge for this ability type.
		if(PlayerDataManager.Instance.Premium >= Ability.cost ||
			(AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges > 0) ||
			(AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges > 0)){
			fightUi.PremiumAbilityPointerClick(this, eventData);
		}
	}

	/// <summary>
	/// Must run before Update or TriggerAtInterval, because both read Ability and the child images
	/// and labels cached here.
	/// </summary>
	public void Init(FightUi fightUiIn, PremiumAbility abilityIn, PremiumAbilityType type) {
		this.fightUi = fightUiIn;
		this.Ability = abilityIn;
		this.AbilityType = type;
		background = GetComponent<Image>();
		icon = transform.Find("AbilityIcon").GetComponent<Image>();
		priceTag = transform.Find("CostPanel/CostLabel").GetComponent<TextMeshProUGUI>();
		chargeCounter = transform.Find("ChargePanel/ChargeLabel").GetComponent<TextMeshProUGUI>();
		iconDisabled = transform.Find("AbilityIconDisabled").GetComponent<Image>();
		iconDisabled.sprite = icon.sprite;
		buttonDisabled = transform.Find("AbilityButtonDisabled").GetComponent<Image>();
		
		// force charged with super small margin of error (needed to set the mask correctly)
		charge = Ability.speed-0.0001f;
		
		// For example, with speed 10 the charge starts at 9.9999. The first Update adds deltaTime,
		// clamps the charge to 10 and writes a fill amount of 0.
		UpdateIcon();
	}

	/// <summary>
	/// Resets charge to zero while the player cannot pay, so the button only recharges while
	/// payable. The fill is the fraction still missing. For example, with speed 10 and charge 4,
	/// both disabled images fill to 0.6.
	/// </summary>
	protected override void Update(){
		base.Update();
		if(!canPay()){
			charge = 0f;
		}
		
		if(charge < Ability.speed){
			charge += Time.deltaTime;
			if(charge > Ability.speed) charge = Ability.speed;
			float chargeRemaining = (Ability.speed - charge)/Ability.speed;
			iconDisabled.fillAmount = chargeRemaining;
			buttonDisabled.fillAmount = chargeRemaining;
		}
	}
	
	public override void TriggerAtInterval(){
		UpdateIcon();
	}
	
	/// <summary>
	/// Loads the icon by the enum name. It shows either the price or the stored-charge count, never
	/// both, and colours the price by affordability.
	/// </summary>
	private void UpdateIcon() {
		Sprite s = ResourceLoader.Instance.Load<Sprite>("AbilityIcons/Graphic_Ability_"+this.AbilityType.ToString());
		icon.overrideSprite = s;
		iconDisabled.overrideSprite = s;

		// When a stored charge exists, the charge counter panel replaces the price panel, since
		// firing uses the charge.
		priceTag.text = Ability.cost + string.Empty;
		priceTag.color = canPay() ? Color.white : Properties.instance.notEnoughResourcesColor;
		bool showPrice = true;
		if(AbilityType == PremiumAbilityType.MEGABOMB){
			chargeCounter.text = PlayerDataManager.Instance.MegaBombCharges + string.Empty;
			if (PlayerDataManager.Instance.MegaBombCharges > 0) showPrice = false;
		}
		else if(AbilityType == PremiumAbilityType.THERMALBEAM){
			chargeCounter.text = PlayerDataManager.Instance.ThermalBeamCharges + string.Empty;
			if (PlayerDataManager.Instance.ThermalBeamCharges > 0) showPrice = false;
		}
		
		priceTag.transform.parent.gameObject.SetActive(showPrice);
		chargeCounter.transform.parent.gameObject.SetActive(!showPrice);
		
		UpdateBackground();
	}
	
	/// <summary>
	/// Chooses one of four sprites from selection and from the local canPay flag. That flag is
	/// false whenever a stored charge exists for this ability type, so that case picks an inactive
	/// sprite.
	/// </summary>
	private void UpdateBackground() {
		bool canPay = true;
		if(AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges > 0 ||
			AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges > 0){
			canPay = false;
		}
		Sprite background;
		if(canPay && Selected){
			background = backgroundActiveSelected;
		} else if(canPay && ! Selected) {
			background = backgroundActiveUnselected;
		} else if(!canPay && Selected) {
			background = backgroundInactiveSelected;
		} else {
			background = backgroundInactiveUnselected;
		}

		this.background.overrideSprite = background;
		buttonDisabled.overrideSprite = background;
	}
	
	public bool CanShoot(){
		return IsCharged;
	}
	
	/// <summary>
	/// Returns false only when premium is below cost and this ability type has zero stored charges.
	/// </summary>
	private bool canPay(){
		if(PlayerDataManager.Instance.Premium < Ability.cost && (
			(AbilityType == PremiumAbilityType.MEGABOMB && PlayerDataManager.Instance.MegaBombCharges == 0) ||
			(AbilityType == PremiumAbilityType.THERMALBEAM && PlayerDataManager.Instance.ThermalBeamCharges == 0))){
				return false;
		}
		return true;
	}

	/// <summary>
	/// Returns early with a warning if the button is not charged or the player cannot pay.
	/// Otherwise it starts the scene controller's ability, launches the effect coroutine, empties
	/// the charge and starts the fight.
	/// </summary>
	public void Shoot(Vector3 destination){
		if(!IsCharged){
			Debug.LogWarning("Trying to shoot from a non charged room");
			return;
		}
		if(!canPay()){
			Debug.LogWarning("Not enough currency");
			return;
		}
		if(AbilityType == PremiumAbilityType.MEGABOMB){
			SceneController.Instance.StartMegaBomb();
		}else if(AbilityType == PremiumAbilityType.THERMALBEAM){
			SceneController.Instance.StartThermalBeam();
		}

		Vector3 source = Vector3.zero;
		Room target = SceneController.Instance.EnemyShip.GetRoomAtPosition(destination);
		// If the point lies on an enemy room, the effect is aimed at that room's center. Otherwise
		// the raw position is used.
		if(target != null) destination = target.Center;
		switch(AbilityType){
			case PremiumAbilityType.THERMALBEAM:
				// The beam comes from 80 units straight above the target. The bomb launches 30
				// units off on x and z at the same height, which is the level case in
				// SampleParabola.
				source = destination + Vector3.up*80f;
				StartCoroutine(ExecuteThermalBeam(source, destination, Ability.radius, 0f, Ability.damage));
				break;
			case PremiumAbilityType.MEGABOMB:
				source = new Vector3(destination.x+30f, destination.y, destination.z-30f);
				StartCoroutine(ExecuteMegaBomb(source, destination, Ability.radius, 0f, Ability.damage));
				break;
			default:
				throw new TitanException("Undefined behaviour for ability "+AbilityType, -1);
		}

		charge = 0f;
		CombatLog.Instance.Log(CombatLog.EventType.PREMIUM_ABILTIY, true, AbilityType.ToString());
		FightUi.Instance.reviveStartTime = 0f;
		FightController.Instance.StartFight("RoomShot");

	}

	/// <summary>
	/// Runs in three phases. The beam widens over about 0.2 seconds, because the timer runs five
	/// times faster. It then sweeps across twice the radius in 1 second and shrinks again over
	/// about 0.2 seconds. The 1.4 second delayed pool reset covers the total. Each room is damaged
	/// at most once per beam.
	/// </summary>
	IEnumerator ExecuteThermalBeam(Vector3 source, Vector3 destination, float radius, float waitTime, float damage){
		yield return new WaitForSeconds(waitTime);
		FightController.Instance.ThermalBeamCounter++;
		List<Room> dealtWith = new List<Room>();
		Vector3 laserDirection = new Vector3((Random.value - 0.5f) * 2f, 0f, (Random.value - 0.5f) * 2f);
		// A random horizontal direction. The sweep runs from radius units behind the target to
		// radius units past it, through its center.
		Vector3 laserStartPosition = destination + laserDirection.normalized * -radius;
		Vector3 laserEndPosition = destination + laserDirection.normalized * radius;
		GameObject laser = ObjectPoolManager.Instance.Get(FightController.Instance.thermalBeam);
		laser.transform.position = laserStartPosition;
		laser.GetComponent<Renderer>().material.renderQueue ++;
		LineRenderer line = laser.GetComponent<LineRenderer>();
		// The second line point sits straight up at the source distance, so the beam appears to
		// drop from the source above.
		line.SetPosition(1, (destination - source).magnitude * Vector3.up);
		ObjectPoolManager.Instance.ResetDelayed(laser, 1.4f);
		float timer = 0f;
		while(timer < 1f){
			timer += Time.deltaTime*5f;
			line.SetWidth(timer, timer);
			yield return 0;
		}
		timer = 0f;
		GameObject disperse = null;
		bool explode = false;
		while(timer < 1f){
			timer += Time.deltaTime;
			Vector3 laserPosition = Vector3.Lerp(laserStartPosition, laserEndPosition, timer);
			laser.transform.position = laserPosition;
			bool hitShield = false;
			if(damageAfterShield == 0f){
				RaycastHit hit;
				if(Physics.Raycast(laserPosition + Vector3.up*1000f, Vector3.down, out hit)){
					print("hit: "+hit.collider.name);
					// When the ray from high above first hits a collider tagged Shield, the laser
					// is drawn at the impact point and the disperse effect is suppressed for that
					// frame.
					if (hit.collider.tag == "Shield") {
						laser.transform.position = hit.point;
						hitShield = true;
					}
				}
			}
			List<Room> touched = GetRoomsTouchedByAOE(laserPosition, 0.75f);
			for(int i = 0; i < touched.Count; i++){
				if(!dealtWith.Contains(touched[i])){
					dealtWith.Add(touched[i]);
					
					bool isCrit = false;
					float actualDamage = damage;
					//Crit chance
					if(UnityEngine.Random.value <= GameSettingsManager.Instance.GetCritChance()){
						isCrit = true;
						// A critical hit multiplies the damage and truncates it to a whole number.
						// For example, 45 damage with a factor of 1.5 gives 67.
						actualDamage = (int)(damage * GameSettingsManager.Instance.GetCritDamageFactor());
					}
					ApplyDamage(touched[i].FightRoom, actualDamage, isCrit, true);
					print("tempDamage = "+damageAfterShield);
				}
			}
			// The disperse effect starts only after halfway through the sweep and then follows the
			// laser position.
			if(timer > 0.5f && !hitShield){
				if(!explode){
					disperse = ObjectPoolManager.Instance.Get(FightController.Instance.thermalBeamDisperse);
					disperse.transform.position = laserPosition;
					disperse.GetComponent<Impact>().Play(true);
					explode = true;
				}else{
					disperse.transform.position = laserPosition;
				}
			}
			
			yield return 0;
		}

		timer = 0f;
		while(timer < 1f){
			timer += Time.deltaTime*5f;
			line.SetWidth(1f-timer, 1f-timer);
			yield return 0;
		}
	}
	
	/// <summary>
	/// The projectile follows a parabola with a 6 unit peak for 2 seconds and faces its motion each
	/// frame. The explosion is then placed at the destination, with the shockwave sized to four
	/// times the radius. Damage begins 0.6 seconds after the explosion starts.
	/// </summary>
	IEnumerator ExecuteMegaBomb(Vector3 source, Vector3 destination, float radius, float waitTime, float damage){
		yield return new WaitForSeconds(waitTime);
		FightController.Instance.MegaBombCounter++;
		GameObject projectile = ObjectPoolManager.Instance.Get(FightController.Instance.megaBombProjectile);
		
		projectile.transform.position = source;
		float timer = 0f;
		float duration = 2f;
		ObjectPoolManager.Instance.ResetDelayed(projectile, duration);
		while(timer < 1f){
			timer+=Time.deltaTime * 1f/duration;
			Vector3 previousPos = projectile.transform.position;
			projectile.transform.position = SampleParabola(source, destination, 6f, timer);
			Vector3 moveDirection = (projectile.transform.position - previousPos).normalized;
			projectile.transform.rotation = Quaternion.LookRotation(moveDirection);
			yield return 0;
		}
		CameraControl.Instance.PlayProjectileImpactShake(RoomType.ROCKET);
		List<Room> dealtWith = new List<Room>();
		GameObject effect = ObjectPoolManager.Instance.Get(FightController.Instance.megaBombExplosion);
		ParticleSystem ps = effect.GetComponent<ParticleSystem>();
		ps.transform.position = destination;

		ps.transform.Find("Megabomb_Shockwave").GetComponent<ParticleSystem>().startSize = radius*4f;
		ps.Play();
		ps.GetComponent<Renderer>().material.renderQueue ++;
		//Damaging starts earlier, so better animation is reached
		yield return new WaitForSeconds(0.6f);
		CameraControl.Instance.PlayProjectileImpactShake(RoomType.ROCKET);
		//We iteratively increase the damage since it looks better
		int iterations = 10;
		for(int i = 0; i < iterations; i++){
			// Ten expanding rings are processed about 0.08 seconds apart. With radius 5, the ring
			// radii are 0.5, 1.0 and so on up to 5.0. A room is damaged only by the first ring
			// that reaches it.
			List<Room> touched = GetRoomsTouchedByAOE(destination, radius/iterations*(i+1));
			for(int j = 0; j < touched.Count; j++){
				if(!dealtWith.Contains(touched[j])){
					dealtWith.Add(touched[j]);
					bool isCrit = false;
					float actualDamage = damage;
					//Crit chance
					if(UnityEngine.Random.value <= GameSettingsManager.Instance.GetCritChance()){
						isCrit = true;
						actualDamage = (int)(damage * GameSettingsManager.Instance.GetCritDamageFactor());
					}
					// Damage falls off by a tenth per ring. For example, 100 damage gives 100 in
					// ring 0, 70 in ring 3 and 10 in ring 9.
					ApplyDamage(touched[j].FightRoom, actualDamage - actualDamage/iterations*i, isCrit, false);
				}
			}

			yield return new WaitForSeconds(1f/iterations*0.8f);
		}
		
		ObjectPoolManager.Instance.Reset(effect);
	}

	private List<Room> GetRoomsTouchedByAOE(Vector3 destination, float range){
		return SceneController.Instance.EnemyShip.GetRoomsTouchedByAOE(destination, range);
	}

	/// <summary>
	/// t goes from 0 to 1 and gives a straight-line point plus a sine arc of the given height. The
	/// arc peaks at t 0.5 and is zero at both ends. If the endpoints are not level, the arc is bent
	/// along a direction perpendicular to the travel, built from cross products.
	/// </summary>
	private static Vector3 SampleParabola( Vector3 start, Vector3 end, float height, float t )
	{
		if(Mathf.Abs(start.y - end.y) < 0.1f)
		{
		    //start and end are roughly level
		    Vector3 result = start + t * (end - start);
		    result.y += Mathf.Sin( Mathf.PI * t ) * height;
		    return result;
		}
		else
		{
		    //start and end are not level
		    Vector3 travelDirection = end - start;
		    Vector3 levelDirection = end - new Vector3( start.x, end.y, start.z );
		    Vector3 right = Vector3.Cross( travelDirection, levelDirection );
		    Vector3 up1 = Vector3.zero;
		    if(end.y > start.y)
		    {
		        up1 = Vector3.Cross( travelDirection, right );
		    }
		    else
		    {
		        up1 = Vector3.Cross( right, travelDirection );
		    }
		    var result = start + t * travelDirection;
		    result += ( Mathf.Sin( Mathf.PI * t ) * height ) * up1.normalized;
		    return result;
		}
	}
	
		
	/// <summary>
	/// When hitShield is true and the target ship has an active shield with a positive shield
	/// percent, the shield absorbs damage through TakeDamage. A fraction set by the player's
	/// shield-piercing upgrade tier is added back on top. The final amount is stored in
	/// damageAfterShield. With a null room, only a log line is written and the method returns
	/// false.
	/// </summary>
	private bool ApplyDamage(FightRoom appliedTo, float damage, bool isCrit, bool hitShield){
		if(appliedTo != null){
			if(hitShield){
				//Shield logic
				Shield bestShield = appliedTo.Room.ParentShip.FightShip.ActiveShield;
				if(bestShield != null){
					if(appliedTo.Room.ParentShip.FightShip.ShieldPercent > 0){
						Debug.Log("Hit ActiveShield");
						int defenceTierIndex = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.SHIELD_PIERCING];
						Dictionary<string, float> defenceData = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SHIELD_PIERCING][defenceTierIndex].values;
						float damageToPassThrough = damage * defenceData["pierce_damage_factor"];
						damage = bestShield.TakeDamage(damage);
						damage += damageToPassThrough;
					}
				}
			}
			//Damage calculation
			damageAfterShield = damage;
			return appliedTo.Damage (damage, true, isCrit, true);
		}
		else{
			Debug.Log ("Couldn't find Room");
		}
		return false;
	}
}
