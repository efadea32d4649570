using UnityEngine;

/// <summary>
/// Shoots the player's ship with iconCamera once per look into textures for the UI. Icons 0 to 8
/// follow ShipSkin's flat order (skin * 3 + colour), icon 9 is the default look; scout ships use a
/// second set shot from closer by scoutZoom. Until RenderShipIcons runs the textures are blank.
/// </summary>
public class ShipIconRenderer : MonoBehaviour
{
    const int IconCount = 10;
    const int DefaultIcon = 9;

    public static ShipIconRenderer Instance { get; private set; }

    public Camera iconCamera;
    public int iconSize = 256;
    public float scoutZoom = 0.6f;

    private RenderTexture[] icons;
    private RenderTexture[] scoutIcons;
    private int currentIcon = DefaultIcon;

    internal void Awake()
    {
        Instance = this;
        icons = CreateIcons();
        scoutIcons = CreateIcons();
    }

    RenderTexture[] CreateIcons()
    {
        var result = new RenderTexture[IconCount];
        for (int i = 0; i < IconCount; i++)
        {
            result[i] = new RenderTexture(iconSize, iconSize, 16);
        }
        return result;
    }

    public Texture GetShipIconTexture(bool scout = false)
    {
        return (scout ? scoutIcons : icons)[currentIcon];
    }

    public Texture GetShipIconWithIndex(int index)
    {
        return icons[index];
    }

    public void SetCurrentSkinIcon(int skinIndex, int colorIndex)
    {
        currentIcon = skinIndex * 3 + colorIndex;
    }

    public void SetDefaulSkinIcon()
    {
        currentIcon = DefaultIcon;
    }

    /// <summary>
    /// Puts every look on the player's ship model in turn (materials only), shoots it, and then
    /// gives the ship its own look back.
    /// </summary>
    public void RenderShipIcons()
    {
        Ship ship = SceneController.Instance.PlayerShip;
        ShipSkin skin = ship.model != null ? ship.model.GetComponent<ShipSkin>() : null;
        if (skin == null)
        {
            return;
        }
        for (int i = 0; i < IconCount; i++)
        {
            if (i == DefaultIcon)
            {
                skin.UseDefaultSkin(true);
            }
            else if (skin.skins != null && i / 3 < skin.skins.Length && i % 3 < skin.skins[i / 3].skinMaterials.Length)
            {
                skin.SetSkin(i / 3, i % 3, false, true);
            }
            else
            {
                continue;
            }
            Shoot(icons[i], ship, 1f);
            Shoot(scoutIcons[i], ship, scoutZoom);
        }

        if (string.IsNullOrEmpty(ship.GetCurrentSkinName()) || ship.GetCurrentSkinName() == "default")
        {
            skin.UseDefaultSkin(true);
        }
        else
        {
            skin.SetCurrentSkin();
        }
    }

    void Shoot(RenderTexture target, Ship ship, float zoom)
    {
        if (iconCamera == null)
        {
            return;
        }
        iconCamera.transform.position = ship.model.transform.position + ship.GetRenderingZPos() * zoom;
        iconCamera.targetTexture = target;
        iconCamera.Render();
        iconCamera.targetTexture = null;
    }
}
