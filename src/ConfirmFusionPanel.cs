/*
 * Shows a localized fusion warning for a hero and reports the player's choice through a callback:
 * true with the hero on confirm, false on cancel. PopWarning and ConfirmWindow.Pop each clear the
 * other's active flag, so only the most recently popped of the two responds to its buttons.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ConfirmFusionPanel : MonoBehaviour {
	/// <summary>
	/// Each name is formatted into the localization keys, e.g. RARITY gives
	/// ConfirmFusion_RARITY_Title and ConfirmFusion_RARITY_Message.
	/// </summary>
	public enum ConfirmFusionWarning : int { TRAIT, RARITY, LEVEL, CAP, ACTIVE }

    private ConfirmFusionCallback callback;
    private Hero hero;
    public bool active;

    public static ConfirmFusionPanel Instance;

    private void Awake()
    {
        Instance = this;

        transform.Find("BubbleLeft/ConfirmButton/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Confirm");
        transform.Find("BubbleLeft/CancelButton/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Cancel");
    }

    private void Init(Hero heroIn, ConfirmFusionWarning warning, ConfirmFusionCallback callbackIn) {
		transform.Find ("BubbleLeft/Title").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("ConfirmFusion_{0}_Title", warning));
        transform.Find("BubbleLeft/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("ConfirmFusion_{0}_Message", warning));
		callback = callbackIn;
		hero = heroIn;

        CommonUi.Instance.SwitchOverlay(gameObject, true);
	    // Moving to the last sibling draws the panel above the other overlays under the same
	    // parent.
	    transform.SetAsLastSibling();

        // Closing the dialog frame counts as a cancel.
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(CancelClicked);
    }
	
	public void PopWarning(Hero heroIn, ConfirmFusionWarning warning, ConfirmFusionCallback callbackIn) {
		ConfirmWindow.Instance.active = false;
		this.active = true;
		Init (heroIn, warning, callbackIn);
	}
	
    public void ConfirmClicked() {
		if (!active) {
			return;
		}
		
		callback(true, hero);
		gameObject.SetActive(false);
    }

    public void CancelClicked() {
		if (!active) {
			return;
		}
		
		gameObject.SetActive(false);
		callback(false, hero);
    }
}
