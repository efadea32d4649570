/*
 * Turns the scout screen on or off, switches the shared HUD panels the opposite way, and shows
 * hero selection when enabling.
 */
using UnityEngine;

public class ScoutUi : MonoBehaviour
{
    public void Init()
    {
    }

    public void SetEnabled(bool enable)
    {
        gameObject.SetActive(enable);
        ResourcesPanel.Instance.gameObject.SetActive(enable);
        PlayerAvatar.Instance.gameObject.SetActive(!enable);
        MiscButtons.Instance.gameObject.SetActive(!enable);
        AllianceButtons.Instance.gameObject.SetActive(!enable);
        ResourcesPanel.Instance.gameObject.SetActive(!enable);

        if (enable) FightHeroSelectionUI.Instance.Show();
    }
}
