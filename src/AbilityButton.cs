/*
 * Drives one crew hero's ability button in the fight UI. Init finds and caches the child images,
 * effects, text and health slider by path, so it must run before any Update. Update reads the
 * hero's current task each frame to show charge percent, health, walking and disabled state,
 * shaking and charging fill. TriggerAtInterval refreshes the icon and background sprites at
 * intervals. A null CurrentTask means the hero has no room task: health and walking are hidden and
 * the destroyed effect plays once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UpgradeValue;

public class AbilityButton : TimedScript
{
    public Sprite backgroundActiveSelected;
    public Sprite backGroundEliteActiveSelected;
    public Sprite backgroundActiveUnselected;
    public Sprite backgroundInactiveSelected;
    public Sprite backgroundInactiveUnselected;
    public WobbleParameters chargeReadyEffectParameters;
    public WobbleParameters roomDestroyedEffectParameters;
    public CrewHero CrewHero { get; private set; }

    /// <summary>
    /// Cached by Init from named children; every later method assumes these are set.
    /// </summary>
    private Image buttonCharging, icon, iconCharging, background, eliteEnabled;
    private GameObject disabledEffect, walkingEffect, destroyedEffect;
    public bool destroyEffectPlayed = false;
    private Slider healthBar;
    private RoomType? previousRoomType;
    private bool selected;

    public int index = -1;
    /// <summary>
    /// Setting this redraws the background at once instead of waiting for the next interval
    /// refresh.
    /// </summary>
    public bool Selected
    {
        get { return selected; }
        set
        {
            selected = value;
            UpdateBackground();
        }
    }

    public TextMeshProUGUI chargeText;
    public RectTransform rect;

    public void Init(CrewHero crewHeroIn)
    {
        CrewHero = crewHeroIn;
        index = -1;
        background = GetComponent<Image>();
        icon = transform.Find("AbilityIcon").GetComponent<Image>();
        eliteEnabled = transform.Find("Elite").GetComponent<Image>();
        iconCharging = transform.Find("AbilityIconCharging").GetComponent<Image>();
        // The charging icon starts as a copy of the main icon, so both layers match before any
        // override sprite is set.
        iconCharging.sprite = icon.sprite;
        buttonCharging = transform.Find("AbilityButtonCharging").GetComponent<Image>();
        eliteEnabled.gameObject.SetActive(false);
        chargeText = transform.Find("Charge").GetComponent<TextMeshProUGUI>();
        disabledEffect = transform.Find("DisabledEffect").gameObject;
        walkingEffect = transform.Find("WalkingEffect").gameObject;
        destroyedEffect = transform.Find("DestroyedEffect").gameObject;
        healthBar = transform.Find("HealthBar/Slider").GetComponent<Slider>();
        rect = GetComponent<RectTransform>();
        destroyEffectPlayed = false;
        UpdateIcon();
        UpdateBackground();
    }

    protected override void Update()
    {
        base.Update();
        // Stays 0 when there is no task, so the text then reads 0%.
        var charge = 0.0f;
        if (CrewHero.CurrentTask != null)
        {
            charge = CrewHero.CurrentTask.Charge;
            walkingEffect.SetActive(!CrewHero.IsCurrentlyInRoom());
            var currentHealth = CrewHero.CurrentTask.CurrentHp / CrewHero.CurrentTask.MaxHp;
            healthBar.value = currentHealth;
            healthBar.transform.parent.gameObject.SetActive(true);
        }
        else 
        {
            walkingEffect.SetActive(false);
            healthBar.transform.parent.gameObject.SetActive(false);
            // The flag, reset only in Init, makes the destroyed effect switch on just once however
            // many frames pass without a task.
            if (!destroyEffectPlayed)
            {
                destroyEffectPlayed = true;
                destroyedEffect.SetActive(true);
            }
        }

        // Rounds down to 10% steps, e.g. charge 0.47 gives (int)4.7 = 4, then 40%.
        chargeText.text = (((int)(charge * 10)) * 10) + "%";
        var overcharge = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime(charge);

        if (CrewHero.CurrentTask != null && CrewHero.CurrentTask.IsDisabled)
        {
            // A disabled task is treated as having no overcharge: the text turns gray and both
            // charging overlays stay fully filled.
            overcharge = 0;
            disabledEffect.SetActive(true);
        } 
        else
        {
            disabledEffect.SetActive(false);
        }

        // Gray until the overcharge factor reaches 1.
        chargeText.color = overcharge < 1 ? Color.gray : Color.white;
        // Shakes only at the maximum overcharge and only while the fight is not over.
        if (overcharge >= GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeValue() && !FightController.Instance.Gameover)
        {
            // E.g. overcharge 2 gives angle 3, so each frame picks a random tilt between -3 and 3
            // degrees.
            var angle = (overcharge - 1) * 3;
            transform.rotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-angle, angle));
        }
        else
        {
            transform.rotation = Quaternion.Euler(Vector3.zero);
        }
        // The charging overlays shrink as overcharge rises: 0 leaves them full, 0.25 leaves three
        // quarters.
        iconCharging.fillAmount = 1 - overcharge;
        buttonCharging.fillAmount = 1 - overcharge;
    }

    public override void TriggerAtInterval()
    {
        UpdateIcon();
        UpdateBackground();
    }

    private void UpdateIcon()
    {
        // Null when the hero has no task, which selects the empty-icon branch below.
        var currentRoomType = CrewHero.CurrentTask != null ? CrewHero.CurrentTask.Room.data.roomType : default(RoomType?);

        var heroTraitType = CrewHero.Hero.GetTraitType();
        Sprite icon;
        if (currentRoomType != null)
        {
            icon = ResourceLoader.Instance.Load<Sprite>("AbilityIcons/Graphic_Ability_" + heroTraitType);
            // The elite marker is shown when an alliance exists and a boost is active for this
            // room type; this branch never hides it, only the no-task branch does.
            if (PlayerDataManager.Instance.Alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(currentRoomType.Value))
            {
                eliteEnabled.gameObject.SetActive(true);
            }
        } else
        {
            icon = null;
            eliteEnabled.gameObject.SetActive(false);
        }
        
        // Setting overrideSprite to null makes Unity fall back to the Image's normal sprite.
        this.icon.overrideSprite = icon;
        iconCharging.overrideSprite = icon;
    }

    private void UpdateBackground()
    {
        // Active means the hero currently has a task; combined with Selected this picks one of
        // four sprites.
        var active = CrewHero.CurrentTask != null;
        Sprite sprite;
        if (active && Selected)
        {
            sprite = backgroundActiveSelected;
        }
        else if (active && !Selected)
        {
            sprite = backgroundActiveUnselected;
        }
        else if (!active && Selected)
        {
            sprite = backgroundInactiveSelected;
        }
        else
        {
            sprite = backgroundInactiveUnselected;
        }
        background.overrideSprite = sprite;
        // The charging overlay uses the same sprite so it lines up with the background.
        buttonCharging.overrideSprite = sprite;
    }

    public bool CanShoot()
    {
        // Needs a task that is charged and able to work.
        return CrewHero.CurrentTask != null && CrewHero.CurrentTask.IsCharged && CrewHero.CurrentTask.CanWork;
    }
}
