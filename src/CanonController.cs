/*
 * Drives one weapon mount's visual and audio effects. Init records the rooms, ship and room type,
 * then loads an effect set and a shot sound for each trait of an active hero in that room type,
 * plus the turret trait. Each effect set holds flash and ready particle instances placed on
 * locator children, plus impact, projectile and optional stay prefabs. While a fight runs, Update
 * keeps one ready effect lit when some room is charged and clears the effects otherwise. Shoot
 * aims the mount, lights the flash at the trait's current index and then advances that index, so
 * GetWeaponSource gives a different muzzle depending on whether it is called before or after
 * Shoot. Every trait-keyed lookup uses the dictionaries filled in Init, so a trait that was never
 * loaded throws KeyNotFoundException.
 */
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.Audio;

public class CanonController : MonoBehaviour
{
    /// <summary>
    /// Effect set for one trait. flash and ready hold one particle instance per locator, and
    /// flashAndReadyIndex picks which pair is used next; Update, Shoot and GetWeaponSource all
    /// share that index.
    /// </summary>
    private class effectType
    {
        public ParticleSystem[] flash;
        public ParticleSystem[] ready;
        public GameObject impactPrefab;
        public GameObject projectilePrefab;
        public GameObject stayPrefab;
        public int flashAndReadyIndex = 0;
    }

    private AudioSource audioSource;
    private bool particlesReady;
    private FightRoom[] rooms;
    private Ship ship;
    private RoomType roomType;
    Dictionary<TraitType, effectType> specialAbilityEffectPrefabs;
    Dictionary<TraitType, AudioClip> specialAbilityEffectSounds;
    private Animation shootAnimation;

    /// <summary>
    /// The dictionaries must exist before InitialiseEffectsForCurrentHeroes fills them. The added
    /// AudioSource is routed to the given mixer group, so shot sounds follow that group's settings.
    /// </summary>
    public void Init(FightRoom[] roomsIn, AudioMixerGroup soundgroup, Ship shipIn, RoomType roomTypeIn)
    {
        rooms = roomsIn;
        ship = shipIn;
        roomType = roomTypeIn;
        specialAbilityEffectPrefabs = new Dictionary<TraitType, effectType>();
        specialAbilityEffectSounds = new Dictionary<TraitType, AudioClip>();
        InitialiseEffectsForCurrentHeroes();
        audioSource = gameObject.AddComponent<AudioSource>();
        particlesReady = true;
        audioSource.playOnAwake = false;
        audioSource.outputAudioMixerGroup = soundgroup;
        shootAnimation = GetComponent<Animation>();
    }

    /// <summary>
    /// Destroys the particle instances that LoadParticles parented under the locators, for the
    /// traits of heroes currently active in this room type.
    /// </summary>
    void OnDestroy()
    {
        var canons = ship.GetActiveHeroes();
        foreach (var hero in canons)
        {
            if (roomType != hero.GetRoomType())
            {
                continue;
            }

            TraitType traitType = hero.GetTraitType();
            if (specialAbilityEffectPrefabs.ContainsKey(traitType))
            {
                foreach (var flash in specialAbilityEffectPrefabs[traitType].flash)
                {
                    if (flash != null) Destroy(flash.gameObject);
                }
                foreach (var ready in specialAbilityEffectPrefabs[traitType].ready)
                {
                    if (ready != null) Destroy(ready.gameObject);
                }
                
            }
        }
    }
    
    /// <summary>
    /// Heroes in other room types are skipped, and each trait is loaded at most once, so two heroes
    /// with the same trait share one effect set and one index. The TURRET set is always added
    /// because Update can pick TURRET for charged turret rooms without crew.
    /// </summary>
    public void InitialiseEffectsForCurrentHeroes()
    {
        var canons = ship.GetActiveHeroes();
        foreach (var hero in canons)
        {
            if (roomType != hero.GetRoomType())
            {
                continue;
            }

            TraitType traitType = hero.GetTraitType();
            if (!specialAbilityEffectPrefabs.ContainsKey(traitType))
            {
                // Effect folders use the camel-cased enum name, while sound files use the raw enum
                // name followed by _Shot.
                specialAbilityEffectPrefabs.Add(traitType, LoadEffectType(traitType.ToString().EnumNameToCamelCase()));
            }
            if (!specialAbilityEffectSounds.ContainsKey(traitType))
            {
                specialAbilityEffectSounds.Add(traitType, ResourceLoader.Instance.Load<AudioClip>("Weapons/Sounds/" + traitType + "_Shot"));
            }
        }

        if (!specialAbilityEffectPrefabs.ContainsKey(TraitType.TURRET))
        {
            specialAbilityEffectPrefabs.Add(TraitType.TURRET, LoadEffectType(TraitType.TURRET.ToString().EnumNameToCamelCase()));
        }
        if (!specialAbilityEffectSounds.ContainsKey(TraitType.TURRET))
        {
            specialAbilityEffectSounds.Add(TraitType.TURRET, ResourceLoader.Instance.Load<AudioClip>("Weapons/Sounds/" + TraitType.TURRET + "_Shot"));
        }
    }

    /// <summary>
    /// Flash and ready particles are instantiated into the scene here, while impact, projectile and
    /// stay are kept as prefabs for the object pool; stayPrefab remains null when the folder has
    /// none.
    /// </summary>
    private effectType LoadEffectType(string type)
    {
        effectType cur = new effectType();
        cur.flash = LoadParticles(type, "Flash");
        cur.ready = LoadParticles(type, "Ready");
        cur.impactPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Impact");
        cur.projectilePrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Projectile");
        if (ResourceLoader.Instance.Exists<GameObject>("Effects/Prefabs/" + type + "/Stay")) // Special case because not every projectile has a stay prefab
        {
            cur.stayPrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + type + "/Stay");
        }
        return cur;
    }

    /// <summary>
    /// Update passes false during a fight, so a flash still playing from Shoot is not cut short
    /// when no room is charged.
    /// </summary>
    private void disableAllReadyEffects(bool alsoDisableAllFlashEffects)
    {
        foreach (var el in specialAbilityEffectPrefabs)
        {
            foreach (var ready in el.Value.ready)
            {
                ready.gameObject.SetActive(false);
            }

            if (alsoDisableAllFlashEffects)
            {
                foreach (var flash in el.Value.flash)
                {
                    flash.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// One instance per locator: FlashLocator, FlashLocator2, FlashLocator3, ... until a number is
    /// missing. A missing prefab disables this component and returns an empty array.
    /// </summary>
    private ParticleSystem[] LoadParticles(string effectType, string effectName)
    {
        List<ParticleSystem> particles = new List<ParticleSystem>();
        var particlePrefab = ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/" + effectType + "/" + effectName);
        if (particlePrefab == null)
        {
            Debug.LogWarning(effectName + " effect not found for " + effectType);
            enabled = false;
            return new ParticleSystem[0];
        }
        // The do-while makes the first instance before any locator check, so a loaded prefab
        // always yields at least one instance. i starts at 1, so the first ++i looks up suffix 2.
        Transform locator = transform.Find(effectName + "Locator");
        int i = 1;
        do
        {
            GameObject child = Instantiate(particlePrefab);
            child.transform.SetParent(locator);
            // Zeroed local position and rotation place each instance exactly on its locator with
            // the locator's orientation.
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            particles.Add(child.GetComponent<ParticleSystem>());
            locator = transform.Find(effectName + "Locator" + (++i));
        } while (locator != null);
        return particles.ToArray();
    }

    void Update()
    {
        if (!particlesReady)
        {
            return;
        }

        // activate the ready effect of the hero in the highest crafted weapon room.
        if (SceneController.Instance.CurrentScene == Scene.FIGHT && FightController.Instance != null && FightController.Instance.FightStarted)
        {
            // Rooms are scanned in array order. The first charged, undestroyed room with a crew
            // hero wins and ends the scan, while a charged turret room without crew only sets
            // TURRET and can be overridden by a later room. For example, [charged turret, charged
            // crewed room] yields the crew hero's trait.
            TraitType? traitType = default(TraitType?);
            for (var i = 0; i < rooms.Length; i++)
            {                
                if (!rooms[i].IsDestroyed && rooms[i].Charge >= 1f)
                {
                    if (rooms[i].crewHero != null)
                    {
                        traitType = rooms[i].crewHero.Hero.GetTraitType();
                        break;
                    }
                    else if (rooms[i].Room.data.roomType.GetCategory() == RoomCategory.TURRET)
                    {
                        traitType = TraitType.TURRET;
                    }
                }

            }

            if (traitType.HasValue)
            {
                var effect = specialAbilityEffectPrefabs[traitType.Value];
                // Checking activeSelf avoids calling SetActive again every frame once the ready
                // effect is on.
                if (!effect.ready[effect.flashAndReadyIndex].gameObject.activeSelf)
                {
                    effect.ready[effect.flashAndReadyIndex].gameObject.SetActive(true);

                }
            }
            else
            {
                disableAllReadyEffects(false);
            }
        }
        else
        {
            disableAllReadyEffects(true);
        }
    }

    public void Shoot(Vector3 destination, TraitType traitType)
    {
        // cannon faces towards the destination
        transform.LookAt(destination);
        // The fixed 90 degree turn about local Y is applied after LookAt, so the forward axis ends
        // a quarter turn away from the destination. Aiming happens even when particlesReady is
        // false.
        transform.localRotation = transform.localRotation * Quaternion.Euler(0, 90, 0);

        if (!particlesReady)
        {
            return;
        }

        effectType currentAttackType = specialAbilityEffectPrefabs[traitType];

        // Only the muzzle at flashAndReadyIndex is lit and scheduled to hide after its particle
        // system's duration; every other flash of this trait is hidden at once.
        int k = 0;
        foreach (var muzzle in currentAttackType.flash)
        {
            if (k == currentAttackType.flashAndReadyIndex)
            {
                muzzle.gameObject.SetActive(true);
                StartCoroutine(SetGameObjectInActiveAfterTime(currentAttackType.flash[currentAttackType.flashAndReadyIndex].gameObject, currentAttackType.flash[currentAttackType.flashAndReadyIndex].duration));
            }
            else
            {
                muzzle.gameObject.SetActive(false);
            }
            k++;
        }

        // The animation plays only on the first muzzle of each cycle. Stop before Play restarts a
        // clip that is still running.
        if (shootAnimation != null && currentAttackType.flashAndReadyIndex == 0)
        {
            shootAnimation.Stop();
            shootAnimation.Play();
        }

        // The index wraps at the shorter of the flash and ready arrays. With three flash and two
        // ready instances it runs 0, 1, 0, so the third flash is not reached.
        currentAttackType.flashAndReadyIndex++;
        if (currentAttackType.flashAndReadyIndex >= currentAttackType.flash.Length ||
            currentAttackType.flashAndReadyIndex >= currentAttackType.ready.Length)
            currentAttackType.flashAndReadyIndex = 0;

        AudioClip sound = specialAbilityEffectSounds[traitType];
        if (sound != null)
        {
            audioSource.PlayOneShot(sound);
        }
    }

    /// <summary>
    /// Runs on this component, so if the object is disabled before the delay ends, the flash is
    /// left to OnDisable's disableAllReadyEffects(true).
    /// </summary>
    public IEnumerator SetGameObjectInActiveAfterTime(GameObject gameObjectToSet, float time)
    {
        yield return new WaitForSeconds(time);
        gameObjectToSet.SetActive(false);
    }

    void OnDisable()
    {
        // Returns early before Init has finished, while particlesReady is still false.
        if (!particlesReady)
        {
            return;
        }
        disableAllReadyEffects(true);
    }

    /// <summary>
    /// Called before Shoot, it gives the position of the muzzle about to fire; after Shoot, it
    /// gives the next muzzle.
    /// </summary>
    public Vector3 GetWeaponSource(TraitType traitType)
    {
        effectType attackType = specialAbilityEffectPrefabs[traitType];
        return attackType.flash[attackType.flashAndReadyIndex].transform.position;
    }

    public Impact GetImpact(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].impactPrefab).GetComponent<Impact>();
    }

    /// <summary>
    /// For a trait loaded without a Stay prefab, the prefab passed to the pool is null.
    /// </summary>
    public StayEffect getStay(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].stayPrefab).GetComponent<StayEffect>();
    }

    public Projectile GetProjectile(TraitType traitType)
    {
        return ObjectPoolManager.Instance.Get(specialAbilityEffectPrefabs[traitType].projectilePrefab).GetComponent<Projectile>();
    }
}
