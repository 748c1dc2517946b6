/*
 * Handles a window header's title editing, background tint and control button visibility. Start
 * attaches a listener that saves the window when its title changes. SetHeaderColor tints the
 * header image. DisableControlWindowEvents hides the control buttons and locks the title for
 * special kinds of window.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeaderUi : MonoBehaviour
{
    public HeaderEntity headerEntity;
    public const string HEADER_ENABLED = "#EBEBEB";
    public const string HEADER_DISABLED = "#F7F7F7";

    public async void Start()
    {
        // Only objects tagged Window get the title save listener.
        if (headerEntity.controlWindowUi.windowEntity.CompareTag("Window"))
        {
            headerEntity.title.onEndEdit.AddListener(async (string input) =>
            {
                // Skips the save when the entered text equals the stored title or when no
                // workspaces are loaded.
                if (input != headerEntity.controlWindowUi.windowEntity.windowSettings.title && headerEntity.controlWindowUi.windowEntity.gameManager.initHttp.workspaces != null)
                {
                    headerEntity.controlWindowUi.windowEntity.SetWindowSettings(headerEntity.controlWindowUi.windowEntity, "", headerEntity.controlWindowUi.windowEntity.gameManager.workspaceController.currentWorkspace.workspaceId, "", "", "", null, "", false);
                    await headerEntity.controlWindowUi.windowEntity.gameManager.persistencyManager.queueHttpController.QueueSaveRequest(headerEntity.controlWindowUi.windowEntity);
                }
            });
        }
    }

    public void SetHeaderColor(bool isEnable)
    {
        string colorHex = isEnable ? HEADER_ENABLED : HEADER_DISABLED;
        // Falls back to white if the hex constant fails to parse.
        if (ColorUtility.TryParseHtmlString(colorHex, out Color color))
        {
            headerEntity.headerImage.color = color;
        }
        else
        {
            headerEntity.headerImage.color = Color.white;
        }
    }

    public void DisableControlWindowEvents(WindowEntity windowEntity)
    {
        // Covers portals, action windows, portfolios, the window named Tutorial Window and windows
        // with an empty name.
        if (windowEntity.windowType == WindowType.Portal || windowEntity.isActionWindow == true || windowEntity.isPortfolio == true || windowEntity.name == "Tutorial Window" || windowEntity.name == "")
        {
            foreach (Button button in windowEntity.controlWindow.controlWindowUi.buttons)
            {
                button.gameObject.SetActive(false);
                // Portals keep the one button whose GameObject name equals the Close enum name, so
                // they can still be closed.
                if (windowEntity.windowType == WindowType.Portal)
                {
                    if (button.name == ActionButton.Close.ToString())
                    {
                        button.gameObject.SetActive(true);
                    }
                }
            }
            windowEntity.headerEntity.title.interactable = false;
        }
    }
}
