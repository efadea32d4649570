/*
 * Fills and positions a floating panel with a room's name, level and stat lines. Init centres the
 * camera on the room, rebuilds the stat lines from the room type's formatting methods, and anchors
 * the panel. UpdatePosition then re-anchors the panel to the room whenever CameraControl.Update
 * calls it. The last instance to wake becomes Instance.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StatsBubble : MonoBehaviour
{
    public Transform upgradeLinePrefab;

    public Room room;
    private TextMeshProUGUI roomInfo;
    private Transform upgradeValues;

    public static StatsBubble Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        upgradeValues = transform.Find("UpgradeValues");
        roomInfo = transform.Find("Text").GetComponent<TextMeshProUGUI>();
    }

    public void Init(Room roomIn)
    {
        room = roomIn;

        // A null room hides the bubble, and UpdatePosition then does nothing.
        if (room == null)
        {
            gameObject.SetActive(false);
            return;
        }
        CommonUi.Instance.PlayButtonSound();

        // Moves the value container after its siblings, so it draws over them.
        upgradeValues.SetAsLastSibling();

        CameraControl.Instance.CenterOnPos(room.Center);

        string roomName = room.data.roomType.GetLocalizedName();

        if (room.data.upgradeLevel == 0)
        {
            roomInfo.text = roomName + " - " + LocalizationController.instance.Localize("RoomInfo_InConstruction");
        }
        else
        {
            roomInfo.text = roomName + " - " + string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), room.data.upgradeLevel);
        }

        // Collects the old lines before destroying them; Unity completes the destruction at the
        // end of the frame.
        GameObject[] children = new GameObject[upgradeValues.childCount];

        for (int i = 0; i < upgradeValues.childCount; i++)
        {
            children[i] = upgradeValues.GetChild(i).gameObject;
        }

        for (int i = 0; i < children.Length; i++)
        {
            Destroy(children[i]);
        }

        List<string> values;
        List<string> valuesNext;
        List<string> icon;

        if (room.data.roomType.GetCategory() != RoomCategory.MODULE)
        {
            room.data.roomType.FormatStatsForScout(
                room.data.upgradeLevel,
                out values,
                out valuesNext,
                out icon);
        }
        else
        {
            // Modules show values that depend on the ship's tech lab. The first tech lab found
            // sets the level, and 1 is used when the ship has none. The bonus factor is shown as a
            // whole percentage without sign, so -0.15 becomes "15%".
            int techLabLvl = 1;

            List<Room> techLabs = room.ParentShip.GetAllRoomsOfType(RoomType.TECH_LAB);
            if (techLabs != null && techLabs.Count > 0) techLabLvl = techLabs[0].data.upgradeLevel;

            room.data.roomType.FormatStatsForModule(
                room.data.upgradeLevel,
                (Mathf.Abs(room.data.moduleData.moduleBonusFactor) * 100f).ToString("0") + "%",
                techLabLvl,
                out values,
                out valuesNext,
                out icon);
        }

        // values, valuesNext and icon are read with the same index, so they must have the same
        // length.
        for (int i = 0; i < values.Count; i++)
        {
            Transform newValueLine = Instantiate(upgradeLinePrefab);
            newValueLine.SetParent(upgradeValues.transform, false);

            newValueLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = values[i];
            newValueLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = valuesNext[i];
            newValueLine.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + icon[i]);
        }

        UpdatePosition();
    }

    public void UpdatePosition()
    {
        if (room != null)
        {
            // Viewport coordinates run from 0 to 1 across the screen, the same range as anchors,
            // so setting both anchors to this point pins the bubble over the room centre.
            Vector2 pos = CameraControl.Instance.Camera.WorldToViewportPoint(room.Center);

            RectTransform rect = GetComponent<RectTransform>();
            rect.anchorMin = pos;
            rect.anchorMax = pos;
        }
    }
}
