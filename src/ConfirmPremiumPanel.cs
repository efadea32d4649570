/*
 * Asks the player to confirm a single premium cost, lists any missing resources, and reports the
 * outcome to an IConfirmPremiumListener. If the player cannot pay and the cost is in gems, the
 * panel switches to an insufficient-gems view with a shop button, and closing the shop restores
 * the original texts. The done and premiumShopOpened flags decide whether closing the dialog frame
 * reports a cancellation, so each Init call resets them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConfirmPremiumPanel : MonoBehaviour 
{
    public GameObject missingResourcesPrefab;

    private string text;
    private string title;
    private CurrencyBag cost;
    private bool done;
    private bool premiumShopOpened;
    private IConfirmPremiumListener listener;
    private CurrencySink sink;

    private Transform missingResourcesContainer;

    public static ConfirmPremiumPanel Instance;

    public interface IConfirmPremiumListener 
	{
		void PremiumPaymentConfirmed(CurrencyBag premiumCost);
        void PremiumPaymentCancelled();
    }

    internal void Awake()
    {
        transform.Find("BubbleLeft/GoToShopButton/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsShopButton");

        GetComponent<DialogLikeWindow>().SetOnCloseCallback(WindowClosed);
    }

    public void Init(string titleIn, string message, CurrencyBag premiumCost, CurrencyBag missing, IConfirmPremiumListener listenerIn, CurrencySink sinkIn)
    {
        // Only the first Init registers the static instance; later panels do not replace it.
        if (Instance == null)
		{
			Instance = this;
		}

        listener = listenerIn;

        cost = premiumCost;
        title = titleIn;
        text = message;

        // Exactly one currency must be set, because the pay button shows only the first display's
        // icon and amount.
        if (cost.GetContentCount() != 1)
        {
            throw new TitanException("Confirm Premium Panel can only display one cost to confirm! " + cost.GetContentCount(), -1);
        }

        LootDisplay costDisplay = cost.GetDisplays()[0];

        transform.Find("BubbleLeft/Title").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = title;
        transform.Find("BubbleLeft/TextContainer/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = message;
        transform.Find("BubbleLeft/PayPremiumButton/Image").gameObject.GetComponent<Image>().sprite = costDisplay.icon;
        transform.Find("BubbleLeft/PayPremiumButton/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = costDisplay.amount.ToString();
        // A previous insufficient-gems view may have swapped these buttons, so the pay button is
        // shown again.
        transform.Find("BubbleLeft/PayPremiumButton").gameObject.SetActive(true);
        transform.Find("BubbleLeft/GoToShopButton").gameObject.SetActive(false);
        
        sink = sinkIn;

        done = false;
        premiumShopOpened = false;

        missingResourcesContainer = transform.Find("BubbleLeft/TextContainer/MissingResourcesContainer");

        if (missing != null)
        {
            SetupMissingResources(missing);
   
			// Each currency field with a positive missing amount is reported to analytics together
			// with the sink.
			foreach (System.Reflection.FieldInfo field in CurrencyBag.Fields) 
			{
				if ((int)field.GetValue(missing) > 0) 
				{
					string fieldName = field.Name;
					Analytics.TrackInsufficientResources (fieldName, sinkIn);
				}
			}
        }
        // When nothing is missing the container is only hidden, so entries from an earlier call
        // stay in it but are not visible.
        missingResourcesContainer.gameObject.SetActive(missing != null);
    }

    private void SetupMissingResources(CurrencyBag missing)
    {
        // Old entries are snapshotted before new ones are added, so only the previous entries are
        // handed back to the pool, and only after their replacements are in place.
        List<GameObject> destroyList = new List<GameObject>();

        foreach (Transform child in missingResourcesContainer)
        {
            destroyList.Add(child.gameObject);
        }

        LootDisplay[] displays = missing.GetDisplays();
        for (int i = 0; i < displays.Length; i++)
        {
            AddMissingResourcesElement(displays[i].amount, displays[i].icon);
        }

        for (int i = 0; i < destroyList.Count; i++)
        {
            ObjectPoolManager.Instance.Reset(destroyList[i]);
        }
    }

    private void AddMissingResourcesElement(int amount, Sprite icon)
    {
        GameObject newElement = ObjectPoolManager.Instance.Get(missingResourcesPrefab);
        newElement.transform.Find("Icon").GetComponent<Image>().overrideSprite = icon;
        newElement.transform.Find("Icon/Amount").GetComponent<TMPro.TextMeshProUGUI>().text = amount.ToString();
        newElement.transform.SetParent(missingResourcesContainer, false);
    }

    public void PayPremiumClicked()
    {
        // Setting done first stops a later WindowClosed from also reporting a cancellation.
        if (PlayerDataManager.Instance.CanPay(cost))
        {
            done = true;
            CommonUi.Instance.CloseAllOverlays();
            if (listener != null)
			{
				listener.PremiumPaymentConfirmed(cost);
			}
        }
        else if (cost.gems > 0)
        {
            transform.Find("BubbleLeft/Title").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsTitle");
            transform.Find("BubbleLeft/TextContainer/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsMessage");
            transform.Find("BubbleLeft/PayPremiumButton").gameObject.SetActive(false);
            transform.Find("BubbleLeft/GoToShopButton").gameObject.SetActive(true);
        }
        else
        {
            // Only gems lead to the shop; any other currency the player cannot afford raises an
            // exception.
            throw new TitanException("ConfirmPremiumPanel called with other currency than gems although player didn't have enough of it!", -1);
        }
    }

    public void CloseClicked()
    {
        done = true;
        CommonUi.Instance.CloseAllOverlays();
        if (listener != null)
		{
			listener.PremiumPaymentCancelled();
		}
    }

    public void GoToPremiumShopClicked()
    {
        // While the shop is open, WindowClosed does not treat a close as a cancellation.
        premiumShopOpened = true;
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, sink.ToString(), PremiumShopClosed);
        SceneController.Instance.TriggerSpecialOfferEvent();
    }

    private void PremiumShopClosed()
    {
        transform.Find("BubbleLeft/PayPremiumButton").gameObject.SetActive(true);
        transform.Find("BubbleLeft/GoToShopButton").gameObject.SetActive(false);
        transform.Find("BubbleLeft/Title").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = title;
        transform.Find("BubbleLeft/TextContainer/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().text = text;
        // The panel is switched back on as an overlay so the player can retry payment with the
        // restored texts.
        CommonUi.Instance.SwitchOverlay(gameObject, true);

        premiumShopOpened = false;
    }

    public void WindowClosed()
    {
        // Reports a cancellation at most once, and not while the shop is open or after a payment
        // or explicit close.
        if (!premiumShopOpened && !done && listener != null)
        {
            done = true;
            listener.PremiumPaymentCancelled();
        }
    }
}
