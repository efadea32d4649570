/*
 * Heals a room over time. Init records the start time, duration and heal rate, picks a pooled
 * single-target or area effect and plays the start sound. Update heals by amount per second while
 * the room is below max HP, hides the effect while the room is full, and removes itself after the
 * duration, when the room is destroyed, or when the scene is no longer FIGHT.
 */
using UnityEngine;

public class RepairAbilityEffect : MonoBehaviour
{
  public float amount;
  public float duration;
  private float startTime;
  private FightRoom target;
  private GameObject effect;
  private AudioSource initSource;
  private AudioSource loopSource;
  private ParticleSystem particleSystem;
  public void Init(FightRoom targetIn, float durationIn, float amountIn, bool aoeHeal = false)
  {
    startTime = Time.time;
    duration = durationIn;
    amount = amountIn;
    target = targetIn;
    SetHealType(aoeHeal);
    effect.transform.SetParent(target.transform);
    effect.transform.position = target.Room.Center;
    initSource = effect.transform.Find("InitSoundSource").GetComponent<AudioSource>();
    loopSource = effect.transform.Find("LoopSoundSource").GetComponent<AudioSource>();
    initSource.Play();
  }

  public void SetHealType(bool aoeHeal)
  {
    // The effect's name marks which prefab is held. Asking for the other type returns the old
    // effect to the pool, and asking for the same type keeps it.
    if(!aoeHeal && (effect == null || effect.name != "RepairEffectSingle"))
    {
      if (effect != null)
        ObjectPoolManager.Instance.Reset(effect);
      effect = ObjectPoolManager.Instance.Get(ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/RepairStation/Stay"));
      effect.name = "RepairEffectSingle";
    }
    if(aoeHeal && (effect == null || effect.name != "RepairEffectAOE"))
    {
      if (effect != null)
        ObjectPoolManager.Instance.Reset(effect);
      effect = ObjectPoolManager.Instance.Get(ResourceLoader.Instance.Load<GameObject>("Effects/Prefabs/RepairStation/AOE_Heal"));
      effect.name = "RepairEffectAOE";
    }
    particleSystem = effect.GetComponent<ParticleSystem>();
    particleSystem.Play();
  }
  internal void Update()
  {
    if (startTime + duration < Time.time || target.IsDestroyed || SceneController.Instance.CurrentScene != Scene.FIGHT)
    {
      // In the fight the pooled effect lingers 0.5 s before reset; elsewhere it resets at once.
      float resetDelay = (SceneController.Instance.CurrentScene == Scene.FIGHT) ? 0.5f : 0f;
      ObjectPoolManager.Instance.ResetDelayed(effect, resetDelay);
      particleSystem.Stop();
      initSource.Stop();
      loopSource.Stop();
      Destroy(this);
    }
    else
    {
      // && binds before ||, so a heal amount of 0 or less pauses and hides the effect every frame,
      // whatever the room's HP.
      if (effect.gameObject.activeSelf && target.CurrentHp >= target.MaxHp || amount <= 0f)
      {
        particleSystem.Pause();
        effect.gameObject.SetActive(false);
      }
      else if (!effect.gameObject.activeSelf && target.CurrentHp < target.MaxHp)
      {
        effect.gameObject.SetActive(true);
        particleSystem.Play();
      }
      if (target.CurrentHp < target.MaxHp)
      {
        // Healing is frame-rate independent: amount 10 over a 0.02 s frame restores 0.2 HP.
        target.Heal(Time.deltaTime * amount, true);
      }
    }
  }
}
