/*
 * Shows the defeat overlay after a delay with a localized title and freshly built tip cards. Init
 * must run first: it registers the static instance, hides the tip template and wires the starmap
 * button. Show runs the delayed work as a coroutine owned by SceneController.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DefeatScreen : MonoBehaviour
{
    public static DefeatScreen Instance;
    public GameObject tipPrefab;
    
    private TextMeshProUGUI windowTitle;

    public void Init()
    {
        // Static access point; set here, so it is null until Init runs.
        Instance = this;
        // The template stays hidden and is only cloned.
        tipPrefab.SetActive(false);

        windowTitle = transform.Find("Window/Title").GetComponent<TextMeshProUGUI>();
        var goToStarmapButton = transform.Find("Window/GoToStarmapButton").GetComponent<TitanButton>();
        goToStarmapButton.onClick.AddListener(() => FightUi.Instance.GoToStarmapClicked(goToStarmapButton, false));
    }

    public void Show(EndGameReason message, float delay)
    {
        // Starting the coroutine on SceneController lets it run even while this overlay object is
        // still inactive.
        SceneController.Instance.StartCoroutine(showInternal(message, delay));
    }

    private IEnumerator showInternal(EndGameReason message, float delay)
    {
        // Blocks input on the fading overlay during the delay.
        CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = false;

        yield return new WaitForSeconds(delay);

        // The title key is built from the end-game reason, e.g. "Fight_" plus the enum value's
        // name.
        windowTitle.text = LocalizationController.instance.Localize("Fight_" + message);

        // Removes tips spawned by an earlier Show so repeated defeats do not stack cards; the
        // template is kept.
        foreach (Transform tip in tipPrefab.transform.parent)
        {
            if (tip.gameObject != tipPrefab)
            {
                Destroy(tip.gameObject);
            }
        }

        // Asks for two tips; one card is cloned from the template for each returned tip.
        var tips = GameSettingsManager.Instance.GetCurrentDefeatTips(2);
        foreach (var tip in tips)
        {
            var instance = Instantiate(tipPrefab).transform;
            instance.SetParent(tipPrefab.transform.parent);
            // Resets scale after reparenting so the card keeps its template size in the layout.
            instance.localScale = Vector3.one;
            instance.gameObject.SetActive(true);
            instance.Find("Image").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(tip.imagePath);
            instance.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(tip.titleLocaKey);
            instance.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(tip.textLocaKey);

        }

        // Only now, with the content filled in, does the overlay switch on.
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }
}
