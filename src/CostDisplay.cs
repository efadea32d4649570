/*
 * Shows one icon-and-number panel per currency in a cost, tinting each number by whether the
 * player can afford that amount. Set rebuilds the panels from pooled prefabs and remembers, per
 * panel, a bag holding only that currency. OnEnable reuses those bags to recolour the panels
 * whenever the display is shown again.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CostDisplay : MonoBehaviour {
    /// <summary>
    /// Each live panel maps to a bag with just its own currency and amount, so affordability is
    /// judged per currency, not for the whole cost.
    /// </summary>
    Dictionary<CostDisplayPanel, CurrencyBag> costDisplayPanels;    

    //-----------------------------------------------------------------------
    public void Set(CurrencyBag bag, bool displayPlayerBag=false) {
        // Old panels go back to the pool first, so a null bag leaves the display empty.
        ObjectPoolManager.Instance.ResetAllChildren(transform);
        if (bag == null) {
            return;
        }

        costDisplayPanels = new Dictionary<CostDisplayPanel, CurrencyBag>();

		LootDisplay[] displays = bag.GetDisplays();
		foreach (LootDisplay lootDisplay in displays) {
            CostDisplayPanel panel = ObjectPoolManager.Instance.Get(Properties.instance.costDisplayPanelPrefab.gameObject).GetComponent<CostDisplayPanel>();
            // With displayPlayerBag the text reads held/needed, such as 40/100; otherwise it shows
            // only the amount.
            panel.text.text = displayPlayerBag ? lootDisplay.playerComparison : lootDisplay.amount.ToString();
            CurrencyBag currencyBag = CurrencyBag.GetCurrencyBagFromField(lootDisplay.fieldName, lootDisplay.amount);
            // In Set, gems are always shown white, whatever the player holds.
            if (lootDisplay.fieldName == "gems" || PlayerDataManager.Instance.CanPay(currencyBag))
            {
                panel.text.color = Color.white;
            }
            else
            {
                panel.text.color = Properties.instance.notEnoughResourcesColor;
            }
            panel.icon.sprite = lootDisplay.icon;
            // Passing false keeps the panel's local layout values instead of preserving its world
            // position.
            panel.transform.SetParent(transform, false);
            panel.clickable.SetText(lootDisplay.toolTip);

            costDisplayPanels.Add(panel, currencyBag);
		}
	}

    /// <summary>
    /// Recolours against the player's current holdings each time the display is enabled, as they
    /// can change while it is hidden.
    /// </summary>
    void OnEnable() {
        if (costDisplayPanels != null) {
            foreach (CostDisplayPanel panel in costDisplayPanels.Keys) {
                panel.text.color = PlayerDataManager.Instance.CanPay(costDisplayPanels[panel]) ? Color.white : Properties.instance.notEnoughResourcesColor;
            }
        }

    }
} 
