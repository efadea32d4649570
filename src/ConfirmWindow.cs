/*
 * Pops a generic title-and-message dialog with optional confirm and cancel callbacks. Pop clears
 * ConfirmFusionPanel's active flag and sets its own, so clicks reach only whichever of the two was
 * popped last.
 */
using UnityEngine;

public class ConfirmWindow : MonoBehaviour 
{
	public static ConfirmWindow Instance { get; private set; }
	
    public delegate void ConfirmWindowDelegate();

    private ConfirmWindowDelegate onConfirm;
    private ConfirmWindowDelegate onCancel;
    
    private TMPro.TextMeshProUGUI title;
    private TMPro.TextMeshProUGUI content;

    public bool active;

    internal void Awake()
    {
		Instance = this;
		title = transform.Find("BubbleLeft/Title").GetComponent<TMPro.TextMeshProUGUI>();
        content = transform.Find("BubbleLeft/Text").GetComponent<TMPro.TextMeshProUGUI>();
    }

    public void Pop(string titleText, string contentText, ConfirmWindowDelegate onConfirmIn, ConfirmWindowDelegate onCancelIn, bool overrideButtonsToYesNo = false)
    {
		CommonUi.Instance.SwitchOverlay(gameObject, true);

        ConfirmFusionPanel.Instance.active = false;
        this.active = true;

        title.text = titleText;
        content.text = contentText;
        onConfirm = onConfirmIn;
        onCancel = onCancelIn;

        transform.SetAsLastSibling();

        // Labels are only overwritten here, so after a yes/no pop the buttons keep those labels on
        // later pops that do not request them.
        if (overrideButtonsToYesNo)
        {
            transform.Find("BubbleLeft/ConfirmButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Confirm_Window_Yes");
            transform.Find("BubbleLeft/CancelButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Confirm_Window_No");
        }

        // Closing the dialog frame runs the same path as the cancel button.
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(Cancel);
    }

    public void Confirm()
    {
        if(!active)
        {
            return;
        }

        // The window hides itself before the callback runs, and a null callback is skipped.
        gameObject.SetActive(false);
        if (onConfirm != null)
        {
            onConfirm();
        }
    }

    public void Cancel()
    {
        if (!active)
        {
            return;
        }

        gameObject.SetActive(false);
        if (onCancel != null)
        {
            onCancel();
        }
    }
}
