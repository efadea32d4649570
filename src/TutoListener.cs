/*
 * Base for the tutorial triggers: Init stores a message and a callback, which subclasses call with
 * themselves as the sender.
 */
using UnityEngine;

public class TutoListener : MonoBehaviour
{
    protected TutoListenerCallback callback;
    protected string message;

    public virtual void Init(string messageIn, TutoListenerCallback callbackIn)
    {
        message = messageIn;
        callback = callbackIn;
    }
}
