/*
 * Drives the window header buttons that toggle full screen and close the window or portal. Awake
 * collects the child buttons, finds the GameManager by tag and wires each button's listener by its
 * position in the list. Entering full screen records the window's position and scales, then moves
 * the window to a fixed local pose at unit scale, hands it to the trackpad or mouse window rules
 * and sets the shared isFullScreen flag. Leaving restores the recorded values and resets both rule
 * sets. SetUiScale runs after either path and reads that flag to pick the header scales.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class ControlWindow : MonoBehaviour
{
    public WindowEntity windowEntity;
    public ControlWindowUi controlWindowUi;
    public List<Button> buttons;
    GameManager gameManager;
    ControlHeaderState controlHeaderState;

    /// <summary>
    /// Applied to localPosition, so it is relative to the window's parent rather than to world
    /// space.
    /// </summary>
    private Vector3 fullScreenPosition = new Vector3(0f, -0.25f, 9.30f);
    /// <summary>
    /// The four previous fields are written only by SetWindowTransform on entering full screen, and
    /// are read when leaving and by SetUiScale.
    /// </summary>
    private Vector3 previousWindowPosition;
    private Vector3 previousWindowScale;
    private Vector3 previousUiScale;
    private Vector3 previousHeaderPanelScale;

    void Awake()
    {
        controlWindowUi = GetComponent<ControlWindowUi>();
        // Order follows the child hierarchy; SetControlActionButtons casts each index to
        // ActionButton, so reordering the buttons changes which action each one triggers.
        buttons = new List<Button>(GetComponentsInChildren<Button>());
        // Needs an object tagged GameManager that carries a GameManager component to exist when
        // Awake runs.
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        controlHeaderState = gameManager.GetComponent<ControlHeaderState>();
        SetControlActionButtons();
    }

    public async Task SetFullScreenStatus()
    {       
        if(!controlHeaderState.isFullScreen)
        {
            // Pauses the trackpad plugin while the window is full screen; the exit path resumes it
            // with the same 0.5 argument.
            StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(false, 0.5f));
            windowEntity.webviewController.SetWebviewActive(true);
            windowEntity.boxCollider.enabled = false;
            windowEntity.controlWindow.controlWindowUi.SetSelectedButtons();          
            // Picks the rule set from the current input mode and wraps the activation in a traced
            // operation carrying the given tags.
            if (gameManager.cameraController.inputState == InputState.Trackpad)
                await Telemetry.TracingUtility.TraceOperationAsync("trackpad.window.activate",
                    async (Activity activity) => await gameManager.trackpadWindowRules.SetActiveWindow(activity, null, windowEntity),
                    new Dictionary<string, object>
                    {
                        { "component", "TrackpadWindowRules" },
                        { "operation.type", "set_active_window" },
                        { "service.name", "oa-app" }
                    });
            else
                await Telemetry.TracingUtility.TraceOperationAsync("mouse.window.activate",
                    async (Activity activity) => await gameManager.mouseWindowRules.SetActiveWindow(activity, null, windowEntity),
                    new Dictionary<string, object>
                    {
                        { "component", "MouseWindowActivate" },
                        { "operation.type", "set_active_window" },
                        { "service.name", "oa-app" }
                    });
            // Records the current position and scales, then overwrites them; the exit path
            // restores the window from what is recorded here.
            SetWindowTransform();

            // The flag is false inside this branch, so this sets it to true.
            controlHeaderState.isFullScreen = !controlHeaderState.isFullScreen;
            gameManager.cursorController.SetCursorImage(0);
        }			
        else
        {
            // Restores the window from the values saved on entry, then resets both rule sets
            // whatever the current input mode is.
            windowEntity.transform.localScale = previousWindowScale;
            windowEntity.transform.position = previousWindowPosition;
            await gameManager.trackpadWindowRules.ResetTrackpadWindow();
            await gameManager.mouseWindowRules.ResetMouseWindow();
            windowEntity.webviewController.SetWebviewActive(false);
            StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(true, 0.5f));            
            windowEntity.controlWindow.controlWindowUi.SetDefaultButtons();         
            controlHeaderState.isFullScreen = false;
        }
        // Runs on both paths after the flag has changed, so it applies unit scale on entry and the
        // saved scales on exit.
        SetUiScale();
    }

    public void CloseWindow()
    {
        // Clears full screen only when the window being closed is the active one.
        if (gameManager.activeWindow == windowEntity) controlHeaderState.isFullScreen = false;
        // Portals go through the asynchronous cleanup; any other window is removed from the
        // current workspace list and destroyed at once.
        if (windowEntity.windowType == WindowType.Portal)
        {
            CloseNestedPortal();
        }
        else
        {
            gameManager.workspaceController.currentWorkspace.windowEntities.Remove(windowEntity);
            Destroy(windowEntity.gameObject);
        }
    }

    /// <summary>
    /// For each portal inside this portal's workspace, queues a delete and removes it from the main
    /// workspace lists, then does the same for this portal, queues a save and destroys the portal
    /// object. Being async void, it lets CloseWindow return before the work finishes.
    /// </summary>
    public async void CloseNestedPortal()
    {
        for(int i = 0; i < windowEntity.portalEntity.workspaceEntity.portalEntities.Count; i++)
        {
            var portalEntity = windowEntity.portalEntity.workspaceEntity.portalEntities[i];
            await gameManager.persistencyManager.queueHttpController.QueueDeleteWorkspaceRequest(portalEntity.windowEntity);
            gameManager.instantiateWindowController.mainWorkspace.windowEntities.Remove(portalEntity.windowEntity);
            gameManager.instantiateWindowController.mainWorkspace.portalEntities.Remove(portalEntity);
        }

        await gameManager.persistencyManager.queueHttpController.QueueDeleteWorkspaceRequest(windowEntity);
        gameManager.instantiateWindowController.mainWorkspace.windowEntities.Remove(windowEntity);
        gameManager.instantiateWindowController.mainWorkspace.portalEntities.Remove(windowEntity.portalEntity);
        await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity, true, true, "", -1);

        Destroy(windowEntity.portalEntity.gameObject);
        gameManager.instantiateWindowController.CleanUpPortalMapping();
    }

    public void SetControlActionButtons()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            // An index matching no case gets no listener; TrueToSize is skipped explicitly.
            switch ((ActionButton)i)
            {
                case ActionButton.TrueToSize:
                    continue;
                case ActionButton.FullScreen:
                    buttons[i].onClick.AddListener(async () =>
                    {
                        await SetFullScreenStatus();
                    });
                    break;
                case ActionButton.Close:
                    buttons[i].onClick.AddListener(() =>
                    {
                        CloseWindow();
                    });
                    break;
            }
        }
    }

    private void SetWindowTransform()
    {
        previousWindowPosition = windowEntity.transform.position;
        previousWindowScale = windowEntity.transform.localScale;
        previousUiScale = windowEntity.controlWindow.transform.localScale;
        previousHeaderPanelScale = windowEntity.headerEntity.transform.localScale;
        windowEntity.transform.localScale = Vector3.one;
        windowEntity.transform.localPosition = fullScreenPosition;
    }

    /// <summary>
    /// Scales the header and its direct children only; deeper descendants keep their own scale.
    /// </summary>
    private void SetUiScale()
    {
        var uiScale = gameManager.controlHeaderState.isFullScreen ? Vector3.one : previousUiScale;
        var headerPanelScale = gameManager.controlHeaderState.isFullScreen ? Vector3.one : previousHeaderPanelScale;

        windowEntity.headerEntity.transform.localScale = headerPanelScale;

        foreach (Transform child in windowEntity.headerEntity.transform )
        {
            child.transform.localScale = uiScale;
        }
    }
    
}
