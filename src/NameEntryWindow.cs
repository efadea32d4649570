using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks the player for a name. CommonUi.ShowNameEntryWindow makes a new one each time it opens it:
/// for a player without a name, in the tutorial's second build, and after the server refused a
/// name.
/// </summary>
public class NameEntryWindow : MonoBehaviour
{
    private InputField nameInput;

    internal void Awake()
    {
        nameInput = transform.Find("NameEntryBox").GetComponent<InputField>();
        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("NameEntry_Title");
        transform.Find("NameEntryBox/Placeholder").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("NameEntry_Placeholder");
        transform.Find("ConfirmButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("NameEntry_ConfirmButton");
        transform.Find("ConfirmButton").GetComponent<TitanButton>().onClick.AddListener(ConfirmClicked);
    }

    public void ConfirmClicked()
    {
        PlayerDataManager.Instance.SetName(nameInput.text.Trim());
        CommonUi.Instance.SwitchOverlay(gameObject);
        // The tutorial's second build waits for the name; the tutorial destroys this sender.
        if (TutorialController.Instance != null && TutorialController.Instance.CurrentState == TutorialController.TutorialState.SECOND_BUILD)
        {
            TutorialController.Instance.SecondBuild_Progress(this, "Upgrade-NameEntered");
        }
    }
}
