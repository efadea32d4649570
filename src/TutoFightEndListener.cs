/*
 * Calls back on every frame once a fight controller exists and reports game over.
 */
using UnityEngine;

public class TutoFightEndListener : TutoListener
{
    internal void Update()
    {
        if(FightController.Instance != null && FightController.Instance.Gameover)
        {
            callback(this, message);
        }
    }
}
