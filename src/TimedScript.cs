using UnityEngine;

/// <summary>
/// Base of the scripts that refresh at a fixed pace: Update calls TriggerAtInterval once every
/// interval seconds of game time. Subclasses that define their own Update call base.Update().
/// </summary>
public class TimedScript : MonoBehaviour
{
    public float interval = 1f;

    // Time.time of the last call; setting it to Time.time delays the next call by a full interval.
    protected float lastTriggered;

    protected virtual void Update()
    {
        if (Time.time - lastTriggered >= interval)
        {
            lastTriggered = Time.time;
            TriggerAtInterval();
        }
    }

    public virtual void TriggerAtInterval()
    {
    }
}
