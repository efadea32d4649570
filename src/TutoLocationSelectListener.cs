/*
 * Waits until the attack floater exists and is active, then hides its background, calls back and
 * disables itself, so the callback runs once.
 */
using UnityEngine;

public class TutoLocationSelectListener : TutoListener
{
    internal void Update()
    {
        if (AttackFloater.Instance == null || !AttackFloater.Instance.gameObject.activeSelf)
            return;
        
        AttackFloater.Instance.transform.Find("Background").gameObject.SetActive(false);
        callback(this, message);
        enabled = false;
    }
}
