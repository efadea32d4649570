/*
 * Calls back each time this component or its object becomes enabled, if Init has set a callback.
 */
using UnityEngine;

public class TutoEnableListener : TutoListener
{
    internal void OnEnable()
    {
        if (callback != null)
            callback(this, message);
    }
}
