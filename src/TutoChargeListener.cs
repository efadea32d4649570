/*
 * Calls back once, then disables itself, when the fill amount of the Image on this object drops to
 * zero or below; Init must run first.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutoChargeListener : TutoListener
{
    Image img;

    public override void Init(string messageIn, TutoListenerCallback callbackIn)
    {
        base.Init(messageIn, callbackIn);

        img = GetComponent<Image>();
    }

    internal void Update()
    {
        if (img.fillAmount <= 0)
        {
            callback(this, message);
            enabled = false;
        }
    }
}
