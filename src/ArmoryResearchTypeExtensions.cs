/*
 * Turns one research type's per-level upgrade table into four parallel display lists for the UI:
 * localized value names, the current level's values as percentages, the change the next level
 * would bring, and an icon category per value. The table comes from ArmoryManager, keyed by type
 * and indexed by level. Each entry of the current level's values adds one item to every list, so
 * index i refers to the same value in all of them.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ArmoryResearchTypeExtensions {

    /// <summary>
    /// level must be a valid index into the type's upgrade array. upgradeValuesString comes back
    /// null when level is the last entry, so callers must check it before indexing.
    /// </summary>
    public static void FormatUpgradeValues(this ArmoryResearchType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> upgradeValuesString, out List<string> iconNames) {

        ArmoryResearchUpgrade[] upgrades = ArmoryManager.GetResearchArmoryData()[type];

        ArmoryResearchUpgrade currentDataUpgrade = upgrades[level];
        ArmoryResearchUpgrade upgradeDataUpgrade = null;
        if (upgrades.Length > level + 1) {
            upgradeDataUpgrade = upgrades[level + 1];
        }

        names = new List<string>();
        currentValuesString = new List<string>();
        iconNames = new List<string>();
        upgradeValuesString = null;
        if (upgradeDataUpgrade != null) {
            upgradeValuesString = new List<string>();
        }

        foreach (KeyValuePair<string, float> pair in currentDataUpgrade.values) {
            names.Add(LocalizationController.instance.Localize("ResearchValue_" + pair.Key));

            if (pair.Key == "pierce_damage_factor") {
                currentValuesString.Add(string.Format("{0:0.#}%", pair.Value * 100));
            }
            else if (pair.Key == "depletion_rate") {
                currentValuesString.Add(string.Format("{0:0.#}%", pair.Value));
            }
            else {
                // Other keys are multipliers shown as their gain over 1: 1.15 gives (1.15 - 1) *
                // 100 = 15, shown as 15%. pierce_damage_factor 0.3 shows 30% instead, and
                // depletion_rate 5 shows 5% unscaled.
                currentValuesString.Add(string.Format("{0:0.#}%", (pair.Value - 1) * 100));
            }

            if (upgradeDataUpgrade != null) {
                float difference = upgradeDataUpgrade.values[pair.Key] - pair.Value;
                // A change within 0.0001 counts as none and adds an empty string, which keeps this
                // list aligned with names. A rise from 1.15 to 1.25 gives +10%, and a fall keeps
                // the minus sign from formatting.
                if (Mathf.Abs(difference) > 0.0001) {
                    string differenceString = string.Empty;
                    if (difference > 0) {
                        differenceString += "+";
                    }
                    if (pair.Key == "depletion_rate") {
                        differenceString += string.Format("{0:0.#}%", difference);
                    }
                    else {
                        differenceString += string.Format("{0:0.#}%", difference * 100);
                    }

                    upgradeValuesString.Add(differenceString);
                }
                else {
                    upgradeValuesString.Add(string.Empty);
                }
            }

            string iconName;
            switch (pair.Key) {
                case "pierce_damage_factor":
                case "bridge_damage_factor":
                case "room_damage_factor":
                case "physical_damage_factor":
                case "energy_damage_factor":
                    iconName = "Damage";
                    break;
                case "shield_hp_factor":
                    iconName = "Shieldpoints";
                    break;
                case "bridge_hp_factor":
                case "room_hp_factor":
                    iconName = "Hitpoints";
                    break;
                case "depletion_rate":
                    iconName = "Cooldown";
                    break;
                default:
                    // An unmapped key throws after names and currentValuesString already received
                    // entries for it.
                    throw new TitanException("Unknown research value : " + pair.Key);
            }
            iconNames.Add(iconName);
        }
    }
}
