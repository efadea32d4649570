using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One reward box; LootDisplayContainer fills its parts as a hero or as a currency.
/// </summary>
public class LootDisplayBox : MonoBehaviour
{
    public GameObject HeroGameObject;
    public GameObject CurrencyGameObject;
    public Image weaponType;
    public StarContainer starContainer;
    public GameObject elite;
    public GameObject legendary;
    public Image heroPortrait;
    public Image currencyPortrait;
    public TextMeshProUGUI bottomText;
    public TextMeshProUGUI topText;
}
