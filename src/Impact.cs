/*
 * Pooled hit effect. Awake caches the audio source and particle system and stops the particles
 * playing on their own; Play starts them and returns the object to the pool after the longer of
 * the clip length (1 s without audio) and the particle duration.
 */
using UnityEngine;
using Object = UnityEngine.Object;


public class Impact : MonoBehaviour
{
  private ParticleSystem ps;
  private AudioSource source;

  void Awake()
  {
    source = GetComponent<AudioSource>();
    ps = GetComponent<ParticleSystem>();
    ps.playOnAwake = false;
  }

  public void Play(bool includeSound)
  {
    if (source != null && includeSound)
    {
      source.Play();
    }
    ps.Play();
    ObjectPoolManager.Instance.ResetDelayed(gameObject, Mathf.Max(source != null ? source.clip.length : 1f, ps.duration));
  }
}
