/*
 * Calls back each time this component or its object is disabled.
 */
using UnityEngine;

public class TutoDisableListener : TutoListener
{
    internal void OnDisable()
    {
        callback(this, message);
    }
}
