/*
 * Holds the text, icon and clickable references for showing one cost.
 */
using UnityEngine;

public class CostDisplayPanel : MonoBehaviour
{
	public TMPro.TextMeshProUGUI text;
	public UnityEngine.UI.Image icon;
	public TitanClickable clickable;
}
