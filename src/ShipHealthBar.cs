using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ShipHealthBar : MonoBehaviour {

	protected Slider frontSlider;
	protected TextMeshProUGUI percentage;

	// Use this for initialization
	public virtual void Init () {
		frontSlider = transform.Find("FrontSlider").GetComponent<Slider>();
		percentage = transform.Find("Percentage").GetComponent<TextMeshProUGUI>();
	}

	/// <summary>
	/// Expects a fraction between 0 and 1; 0.004 shows as 1% instead of 0%.
	/// </summary>
	public void UpdateBar(float value)
	{
		frontSlider.value = value;

		int displayedValue = Mathf.RoundToInt(frontSlider.value*100f);

		// only round values above zero upwards, so that "0%"" can be interpreted as "destroyed"
		if (value > 0f && displayedValue == 0)
			displayedValue = 1;

		percentage.text = displayedValue + "%";
	}
	
}
