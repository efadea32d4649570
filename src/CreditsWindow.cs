/*
 * Closes every open overlay when the credits window is dismissed.
 */
using UnityEngine;

public class CreditsWindow : MonoBehaviour 
{
    public void Close()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
