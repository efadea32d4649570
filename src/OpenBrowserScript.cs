/*
 * Clicking this element opens the level editor's browser panel and refreshes it from local data or
 * from the server, depending on local, passing this object's InputField.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class OpenBrowserScript : MonoBehaviour, IPointerClickHandler
{
    public bool local;

    private LevelEditorUi ui;

    public void OnPointerClick(PointerEventData eventData)
    {
        ui.browser.SetActive(true);

        if (local)
        {
            ui.RefreshBrowserLocal(GetComponent<InputField>());
        }
        else
        {
            ui.RefreshBrowserServer(GetComponent<InputField>());
        }
    }

    private void Start()
    {
        ui = GetComponentInParent<LevelEditorUi>();
    }
}
