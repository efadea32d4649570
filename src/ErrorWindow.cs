/*
 * Shows one blocking error popup, loaded from a prefab and placed on top of ErrorCanvas, for
 * general errors, maintenance, a lost or missing connection, and required updates. Each public Pop
 * method localizes its text and calls Pop, which ignores calls while a popup is open and records
 * whether the button reloads or quits. The static Opened and ReloadInsteadOfExit flags are shared
 * across all instances. Only the reload path clears Opened, so after an exit-type popup no other
 * popup can appear.
 */
using ExtensionMethods;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Popup that Shows when an unrecovarable error has happened and the game should be shut down
/// </summary>
public class ErrorWindow : MonoBehaviour
{
    public static bool Opened { get; private set; }
    private static bool ReloadInsteadOfExit = false;

    /// <summary>
    /// Reload hides this popup and clears Opened so later errors can appear again; otherwise the
    /// application quits.
    /// </summary>
    public void ButtonClicked()
    {
        if (ReloadInsteadOfExit)
        {
            gameObject.SetActive(false);
            Opened = false;

            SceneController.Instance.ReloadApplication();
        }
        else
        {
            Application.Quit();
        }
    }

    public static void PopError(string message, int code = -1)
    {
        // The player's UUID is prepended when PlayerDataManager exists, so the message "x" becomes
        // a line with the player's UUID followed by "x".
        message = ((PlayerDataManager.Instance != null) ? ("\nPlayer: " + PlayerDataManager.Instance.playerUUID + "\n") : string.Empty) + message; //append player uuid

        string localizedMessage = LocalizationController.instance.Localize("ERRORWINDOW_ERROR");
        // The localized template receives the message as {0} and the code as {1}, or an empty
        // string when the code is left at its default of -1.
        string formattedMessage = string.Format(localizedMessage, message, (code != -1) ? code.ToString() : string.Empty);

        string localizedTitle = LocalizationController.instance.Localize("ERRORWINDOW_ERROR_TITLE");
        Pop(formattedMessage, localizedTitle, false);
    }

    public static void PopMaintenance()
    {
        string localizedMessage = LocalizationController.instance.Localize("ERRORWINDOW_MAINTENANCE");
        string localizedTitle = LocalizationController.instance.Localize("ERRORWINDOW_MAINTENANCE_TITLE");

        Pop(localizedMessage, localizedTitle, false);
    }

    public static void PopNoInternet()
    {
        string localizedMessage = LocalizationController.instance.Localize("ERRORWINDOW_NOINTERNET");
        string localizedTitle = LocalizationController.instance.Localize("ERRORWINDOW_NOINTERNET_TITLE");

        Pop(localizedMessage, localizedTitle, true);
    }

    public static void PopConnectionLost()
    {
        string localizedMessage = LocalizationController.instance.Localize("ERRORWINDOW_CONNECTIONLOST");
        string localizedTitle = LocalizationController.instance.Localize("ERRORWINDOW_CONNECTIONLOST_TITLE");

        Pop(localizedMessage, localizedTitle, true);
    }

    public static void PopUpdateRequired()
    {
        string localizedMessage = LocalizationController.instance.Localize("ERRORWINDOW_UPDATEREQUIRED");
        string localizedTitle = LocalizationController.instance.Localize("ERRORWINDOW_UPDATEREQUIRED_TITLE");

        Pop(localizedMessage, localizedTitle, false);
    }

    private static void Pop(string message, string title, bool reloadInsteadOfExit)
    {
        // Only the first popup is shown; later calls are dropped until ButtonClicked reloads.
        if(Opened)
        {         
            return;
        }

        Opened = true;

        var prefabContainer = Resources.Load<GameObject>("Error/ErrorWindow");

        var container = Instantiate(prefabContainer);
        var reconnectText = container.transform.Find("Window/Text").GetComponent<TMPro.TextMeshProUGUI>();
        reconnectText.text = message;

        container.transform.Find("Window/Title").GetComponent<TMPro.TextMeshProUGUI>().text = title;

        // Parented to ErrorCanvas without keeping its world position, then moved last so it draws
        // above its siblings.
        container.transform.SetParent(ErrorCanvas.Instance.transform, false);
        container.transform.SetAsLastSibling();


        container.transform.Find("Window/Button/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize(reloadInsteadOfExit ? "ERRORWINDOW_RELOAD_BUTTON" : "ERRORWINDOW_EXIT_BUTTON");
        // Stored statically, so the popup being shown decides what ButtonClicked does.
        ReloadInsteadOfExit = reloadInsteadOfExit;
    }
}
