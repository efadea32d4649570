/*
 * Opens the window that matches the room type stored by Init when the floater is clicked. A tech
 * lab or armory type switches the overlay to its window, and any other type throws an exception.
 */
using UnityEngine;

public class TextFloater : MonoBehaviour {

  private RoomType type;

  public void Init(RoomType typeIn) {
    type = typeIn;
  }

  public void Clicked() {
    switch (type) {
      case RoomType.TECH_LAB: {
          // Display tech lab view
          CommonUi.Instance.SwitchOverlay(EditRoomPanel.Instance.TechLabWindowInstance.gameObject);
          break;
        }
      case RoomType.ARMORY: {
          // Display armory view
          EditRoomPanel.Instance.ArmoryWindowInstance.SetupGrid();
          CommonUi.Instance.SwitchOverlay(EditRoomPanel.Instance.ArmoryWindowInstance.gameObject);
          break;
        }
      default:
        throw new TitanException("Don't know what to do for :" + type);
    }

  }
}
