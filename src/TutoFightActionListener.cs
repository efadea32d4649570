/*
 * Relays three fight events to a single callback, each with its own fixed message. It stores no
 * message of its own, and Init must set the callback before any event arrives.
 */
using UnityEngine;

public class TutoFightActionListener : MonoBehaviour
{
    protected TutoListenerCallback callback;

    public void Init(TutoListenerCallback callbackIn)
    {
        callback = callbackIn;
    }

    public void InvalidTarget()
    {
        callback(this, "fightevent_invalidtarget");
    }

    public void Shot()
    {
        callback(this, "fightevent_shot");
    }

    public void NoRoomReady()
    {
        callback(this, "fightevent_noroomready");
    }
}
