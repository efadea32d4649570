/*
 * Button handlers for the chest window that pass regular and premium chest clicks on to
 * ExpeditionUi; Instance stays unset until Init runs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;

public class ChestUIWindow : MonoBehaviour
{
    public static ChestUIWindow Instance { get; private set; }

    public void Init()
    {
        Instance = this;
    }

    public void OpenTreasureClicked()
    {
        ExpeditionUi.Instance.OpenChestButtonClicked();
    }


    public void OpenPremiumChestClicked()
    {
        ExpeditionUi.Instance.PremiumChestOpenClicked();
    }
}
