/*
 * Sends the typed feedback through PlayerDataManager whenever this window is disabled, so every
 * disable, whatever its cause, sends the current text.
 */
using UnityEngine;
using UnityEngine.UI;

public class FeedbackWindow : MonoBehaviour
{
    public static FeedbackWindow Instance { get; private set; }
    InputField message = null;

    public void Init()
    {
        Instance = this;
        // Takes the first InputField among the children, inactive ones included.
        message = GetComponentsInChildren<InputField>(true)[0];
    }

    public void SendClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    public void OnDisable()
    {
        PlayerDataManager.Instance.SendFeedback(message.text);
    }
}
