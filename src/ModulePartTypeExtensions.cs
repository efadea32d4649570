/*
 * Gets a part's icon from the first display of a one-part currency bag.
 */
using UnityEngine;

public static class ModulePartTypeExtensions
{
	public static Sprite GetIcon(this ModulePartType type, int level)
	{
		var cb = new CurrencyBag();
		cb.SetPartCount(type, level, 1);
		return cb.GetDisplays()[0].icon;
	}
}
