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
        float elapsed = Time.time - lastTriggered;
        if (elapsed >= interval)
        {
            // Steps by whole intervals so the pace does not drift with the frame rate; after a gap
            // of more than one interval (created late, disabled a while) it starts again from now.
            lastTriggered = elapsed < 2 * interval ? lastTriggered + interval : Time.time;
            TriggerAtInterval();
        }
    }

    public virtual void TriggerAtInterval()
    {
    }
}
