/*
 * A boost icon component with a sprite field and image references, whose Init, Update and refresh
 * methods have empty bodies and do nothing.
 */
using ExtensionMethods;
using UpgradeValue;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class ActiveBoostIcon : MonoBehaviour
{
    public Sprite backgroundActiveSelected;
    private Image icon, iconDisabled, background;

    public void Init(FightUi fightUiIn, CrewMember crewMemberIn)
    {
    }

    protected void Update()
    {
    }

    private void UpdateIcon()
    {
    }

    private void UpdateBackground()
    {
    }
}
