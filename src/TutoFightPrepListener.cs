/*
 * Calls back on every frame while the fight controller's FightStartOrigin is non-empty.
 */
using UnityEngine;

public class TutoFightPrepListener : TutoListener
{
    internal void Update()
    {
        if (!string.IsNullOrEmpty(FightController.Instance.FightStartOrigin))
        {
            callback(this, message);
        }
    }
}
