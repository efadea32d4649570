/*
 * Builds the list of weapon-type modifiers shown for an expedition's rules. Set returns the old
 * rows to the pool, then adds a pooled row for each ability room type except the repair station,
 * with its icon, headline, tooltip and text colour taken from the expedition settings. Restricted
 * types get the not-allowed headline, marker and warning colour. Types with bonus damage get a
 * headline and tooltip formatted with the bonus value, and the rest keep the normal-use texts.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ExpeditionRulesContainer : MonoBehaviour {
	public static Color WeaponNotAllowedColor = new Color(0.95703125f, 0.26171875f, 0.26171875f);

	public void Set(GameSettings.ExpeditionSettings expSetting)
	{
		ObjectPoolManager.Instance.ResetAllChildren(transform);

		foreach (RoomType roomType in Enum.GetValues(typeof(RoomType))) {

			if(roomType.IsAbility() && roomType != RoomType.REPAIR_STATION)
			{
				GameObject modifierGo = ObjectPoolManager.Instance.Get( ExpeditionUi.Instance.expeditionRoomTypeModifierPrefab );
				// SetParent keeps the world transform by default, which can change the local scale
				// under a scaled parent, so the scale is reset to one.
				modifierGo.transform.SetParent(transform);
				modifierGo.transform.localScale = Vector3.one;
				modifierGo.transform.Find("Roomtype").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("Heroes/UI/Hero_WeaponType_" + roomType);

                string headline  = LocalizationController.instance.Localize("ExpeditionModifier_NormalUse");
                string tooltipKey = "Tooltip_ExpeditionModifier_" + roomType + "_Normal";
                string tooltip = LocalizationController.instance.Localize(tooltipKey);

				// Restriction takes precedence: a type that is both restricted and listed in
				// bonusDamage shows only the restriction.
				bool isRestricted = expSetting.restrictions.Contains(roomType);
				bool boni = expSetting.bonusDamage.ContainsKey(roomType);
				modifierGo.transform.Find("Roomtype/NotAllowed").gameObject.SetActive(isRestricted);

				if(isRestricted)
				{
                    headline = LocalizationController.instance.Localize("ExpeditionModifier_NotAllowed");
                    tooltipKey = "Tooltip_ExpeditionModifier_" + roomType + "_Restriction";
                    tooltip = LocalizationController.instance.Localize(tooltipKey);
				}
				else if(boni)
				{
                    string bonusKey = "ExpeditionModifier_" + roomType + "_DamageBonus";
                    // The localized bonus strings receive the bonus value as {0}.
                    headline = String.Format(LocalizationController.instance.Localize(bonusKey), expSetting.bonusDamage[roomType]);
                    tooltipKey = "Tooltip_ExpeditionModifier_" + roomType + "_DamageBonus";
                    tooltip = String.Format(LocalizationController.instance.Localize(tooltipKey), expSetting.bonusDamage[roomType]);
				}

                modifierGo.transform.Find("Roomtype").GetComponent<TitanClickable>().SetText(tooltip);

                TMPro.TextMeshProUGUI textComponent = modifierGo.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();
                textComponent.text = headline;
                if (!isRestricted)
                {
                    // Unrestricted text is white in the fight scene and black in every other
                    // scene.
                    textComponent.color = SceneController.Instance.CurrentScene == Scene.FIGHT ? Color.white : Color.black;
                }
                else
                {
                    textComponent.color = WeaponNotAllowedColor;
                }
            }
		}
	}
}
