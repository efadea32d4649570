using UnityEngine;

/// <summary>
/// Asks the player once whether the game may send device notifications; BuildUi queues it while
/// the player data still asks for the choice.
/// </summary>
public class NotificationPanel : MonoBehaviour
{
    public void AllowClicked()
    {
        NotificationManager.Instance.SetNotificationStatus(1);
        CommonUi.Instance.CloseAllOverlays();
    }

    public void DenyClicked()
    {
        NotificationManager.Instance.SetNotificationStatus(0);
        CommonUi.Instance.CloseAllOverlays();
    }
}
