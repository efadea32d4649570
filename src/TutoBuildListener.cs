/*
 * Calls back once, then disables itself, when the Room on this object has finished building and
 * has no request pending; Init must run first.
 */
using UnityEngine;

public class TutoBuildListener : TutoListener
{
    Room room;

    public override void Init(string messageIn, TutoListenerCallback callbackIn)
    {
        base.Init(messageIn, callbackIn);

        room = GetComponent<Room>();
    }
    
    internal void Update()
    {
        if (room.data.buildFinished && !room.requestPending)
        {
            callback(this, message);
            enabled = false;
        }
    }
}
