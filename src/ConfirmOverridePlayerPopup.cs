/*
 * Offers three choices in one popup, each a button whose listener closes every overlay and then
 * runs the caller's callback. Init must run before UpdateUI, since it looks up the text and
 * buttons that UpdateUI fills.
 */
using System;
using TMPro;
using UnityEngine;

public class ConfirmOverridePlayerPopup : MonoBehaviour
{
    private TextMeshProUGUI messageText;

    private TitanButton UseExisitingPlayerButton;
    private TitanButton UseCurrentPlayerButton;
    private TitanButton CancelButton;

    public static ConfirmOverridePlayerPopup Instance;

    internal void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        this.messageText = this.transform.Find("BubbleLeft/Text").GetComponent<TextMeshProUGUI>();
        this.UseCurrentPlayerButton = this.transform.Find("BubbleLeft/Content/Grid/UseCurrentPlayer").GetComponent<TitanButton>();
        this.UseExisitingPlayerButton = this.transform.Find("BubbleLeft/Content/Grid/UseOldPlayer").GetComponent<TitanButton>();
        this.CancelButton = this.transform.Find("BubbleLeft/Content/Grid/CancelButton").GetComponent<TitanButton>();
    
        // The close button invokes the cancel button's event object, so it runs whichever cancel
        // listener UpdateUI installed last.
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(CancelButton.onClick.Invoke);
    }

    public void UpdateUI(string message, System.Action UseExisitingPlayerCallback, System.Action UseCurrentPlayerCallback, System.Action cancelledCallback)
    {
        this.messageText.text = message;

        // Clearing first keeps repeated UpdateUI calls from stacking listeners; overlays close
        // before the callback, so anything the callback opens stays open.
        this.UseCurrentPlayerButton.onClick.RemoveAllListeners();
        this.UseCurrentPlayerButton.onClick.AddListener(delegate ()
        {
            CommonUi.Instance.CloseAllOverlays();
            UseCurrentPlayerCallback();
        });
        
        this.UseExisitingPlayerButton.onClick.RemoveAllListeners();
        this.UseExisitingPlayerButton.onClick.AddListener(delegate ()
        {
            CommonUi.Instance.CloseAllOverlays();
            UseExisitingPlayerCallback();
        });

        this.CancelButton.onClick.RemoveAllListeners();
        this.CancelButton.onClick.AddListener(delegate ()
        {
            CommonUi.Instance.CloseAllOverlays();
            // Only the cancel callback may be null; the other two are called without a check.
            if (cancelledCallback != null)
            {
                cancelledCallback();
            }
        });
    }
}
