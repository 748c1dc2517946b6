/*
 * Mouse control of windows: selecting, dragging by the header and a "double-click" navigation mode
 * in which the mouse wheel moves the window along its forward axis. Update handles clicks: a
 * raycast against the Header and Webview layers either activates the clicked window through a
 * traced SetActiveWindow or, on a miss, resets the current one. FixedUpdate moves the window,
 * either by following the mouse during a header drag or by easing the rigidbody toward
 * targetPosition in navigation mode. ResetMouseWindow restores the UI, saves the window's settings
 * and clears the active state, which is shared with GameManager.activeWindow and
 * controlHeaderState.isFullScreen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

public class MouseWindowRules : MonoBehaviour
{
    private CameraController cameraController;
    private GameManager gameManager;
    private Ray ray;
    private int headerBorderMask;
    private int webviewBorderMask;

    /// <summary>
    /// Time of the last header click, compared against timeThreshold (0.5 s) in SetDoubleClick.
    /// </summary>
    private float lastTapTime;
    private float timeThreshold = 0.5f;
    /// <summary>
    /// Rate for easing the camera toward the drag target while a dragged window is near the screen
    /// edge.
    /// </summary>
    private float decay = 3f;

    public WindowEntity activeWindow;

    public bool isDragging;
    public bool isDoubleClick;
    /// <summary>
    /// Window position minus the mouse's world point at selection, so the window keeps the same
    /// grab point while dragged instead of snapping its center to the cursor.
    /// </summary>
    private Vector3 dragOffset;
    private Vector3 cameraDistance;

    public bool isHeaderHit;
    /// <summary>
    /// Window position when it became active; on release it tells whether the drag actually moved
    /// the window.
    /// </summary>
    private Vector3 previousPosition;

    private void Awake() {
        gameManager = GetComponent<GameManager>();
        cameraController = GameObject.FindWithTag("Player").GetComponent<CameraController>();

        headerBorderMask = LayerMask.GetMask("Header");
        webviewBorderMask = LayerMask.GetMask("Webview");
    }

    private async void Update()
    {
        // In fullscreen, clicks are ignored and ray is not refreshed, but the active-window block
        // below still runs.
        if (!gameManager.controlHeaderState.isFullScreen)
        {
            ray = cameraController.mainCamera.ScreenPointToRay(Input.mousePosition);
            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                if (gameManager.cursorController.isDefaultCursor)
                {
                    if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, headerBorderMask | webviewBorderMask))
                    {
                        // Header or webview is told apart by tag, not by layer; only header hits
                        // allow dragging and double-click.
                        isHeaderHit = hit.collider.tag == "Header";
                        // LOGS
                        await Telemetry.TracingUtility.TraceOperationAsync(
                            operationName: "mouse.window.activate",
                            operation: async (activity) => {
                                await SetActiveWindow(activity, hit);
                            },
                            tags: new Dictionary<string, object> {
                                { "component", "MouseWindowRules" },
                                { "operation.type", "set_active_window" },
                                { "service.name", "oa-app" }
                            }
                        );
                    } else {
                        // A click on empty space deselects the current window.
                        await ResetMouseWindow();
                    }
                }
            }
        }

        if (activeWindow != null)
        {
            // Double click
            if (isDoubleClick && cameraController.inputState == InputState.Mouse)
            {
                // The wheel value is negated and scaled, so a reading of (0, 1) becomes (0, -25).
                Vector2 scroll = -cameraController.inputActions.Player.MouseWheel.ReadValue<Vector2>() * 25;

                // Stop moving if scrolling with input
                if (Mathf.Abs(scroll.y) > 0.01f) {
                    cameraController.scrollVelocity += scroll;
                    
                    // Movement -> zoom
                    cameraController.SetZoomState(scroll.y * -1);
                }

                if (cameraController.scrollVelocity.sqrMagnitude > 0.001f) {
                    // Zoom in on current window - set active window as target
                    Vector3 deltaScroll = activeWindow.transform.forward * cameraController.scrollVelocity.y * gameManager.trackpadUtilities.trackpadZoomSpeed * Time.deltaTime;
                    // Subtracting along forward means a positive velocity.y pulls the window back
                    // against its forward axis; FixedUpdate then eases the rigidbody toward this
                    // target.
                    activeWindow.targetPosition -= deltaScroll;
                    cameraController.scrollVelocity = Vector2.Lerp(cameraController.scrollVelocity, Vector2.zero, 1 - Mathf.Exp(-cameraController.scrollDecay * Time.deltaTime));
                }

                // The factor 1 - exp(-scrollDecay·dt) is frame-rate independent; if scrollDecay
                // were 5 at dt 0.016, velocity would shrink about 7.7% here, and again above on
                // frames where the window moved.
                cameraController.scrollVelocity = Vector2.Lerp(cameraController.scrollVelocity, Vector2.zero, 1 - Mathf.Exp(-cameraController.scrollDecay * Time.deltaTime));

            }

            // Close out
            if (Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                // Escape resets the camera first, then deselects and saves the window.
                cameraController.ResetCamera();
                await ResetMouseWindow();
            }
        }
    }

    // Drag window by moving mouse collider to push window
    public async void FixedUpdate()
    {
        // Dragging needs the button held, an active window and a press that landed on a header;
        // ray is the one computed in the latest Update.
        if (Mouse.current.leftButton.IsPressed() && activeWindow != null && isHeaderHit) {
            if (!isDoubleClick)
            {
                // Make sure hit collider is same window as activeWindow or no frontend window hit
                if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, headerBorderMask) && (hit.collider.transform.parent.gameObject.GetComponent<WindowEntity>() == activeWindow) || hit.collider == null)
                {
                    isDragging = true;
                    gameManager.cursorController.SetCursorImage(9);

                    // The mouse is projected onto the plane at the window's z, so dragging moves
                    // the window only in x and y.
                    Vector3 mousePosition = WindowHelper.GetMouseWorldOnPlane(activeWindow.transform.position.z, cameraController.mainCamera);
                    activeWindow.transform.position = mousePosition + dragOffset;
                    activeWindow.targetPosition = activeWindow.transform.position;

                    Vector3 targetCameraPosition = cameraDistance + mousePosition;
                    // The camera target keeps its own z; only x and y follow the mouse.
                    targetCameraPosition = new Vector3(targetCameraPosition.x, targetCameraPosition.y, cameraController.targetPosition.z);

                    float screenMargin = 0.1f;
                    Vector3 viewportPos = cameraController.mainCamera.WorldToViewportPoint(activeWindow.transform.position);
                    // Pans only when the window lies within 10% of a viewport edge, e.g. at
                    // viewport x 0.95 (> 0.9), but not at x 0.5.
                    if (viewportPos.x < screenMargin || viewportPos.x > 1 - screenMargin ||
                        viewportPos.y < screenMargin || viewportPos.y > 1 - screenMargin)
                    {
                        cameraController.targetPosition = Vector3.Lerp(cameraController.targetPosition, targetCameraPosition, 1 - Mathf.Exp(-decay * Time.deltaTime));
                    }

                    // Both the rigidbody transform and the transform are clamped above the floor,
                    // so the drag cannot push a window below it.
                    activeWindow.rb.transform.position = cameraController.GetFloorClamp(activeWindow.rb.position, activeWindow.targetPosition);
                    activeWindow.transform.position = cameraController.GetFloorClamp(activeWindow.transform.position, activeWindow.targetPosition);
                }
            }
        }

        if (isDoubleClick && activeWindow != null)
        {
            // In navigation mode each physics step moves the rigidbody part of the way toward
            // targetPosition, using fixedDeltaTime for the easing factor.
            Vector3 newPosition = Vector3.Lerp(activeWindow.rb.position, activeWindow.targetPosition, 1 - Mathf.Exp(-cameraController.scrollDecay * Time.fixedDeltaTime));
            activeWindow.rb.MovePosition(cameraController.GetFloorClamp(activeWindow.rb.position, newPosition));
            activeWindow.transform.position = cameraController.GetFloorClamp(activeWindow.transform.position, newPosition);
        }

        if (Mouse.current.leftButton.wasReleasedThisFrame)
        {
            if (isDragging && activeWindow != null)
            {
                isDragging = false;

                // isHeaderHit is cleared only if the window moved since it became active; an
                // unmoved window keeps it set.
                if (activeWindow != null && previousPosition != activeWindow.transform.position)
                {
                    isHeaderHit = false;
                }
            }
        }
    }

    /// <summary>
    /// A raycast hit, when given, takes priority over the windowEntity argument for finding the
    /// target.
    /// </summary>
    public async Task SetActiveWindow(Activity activity, RaycastHit? hit = null, WindowEntity windowEntity = null)
    {
        try
        {
            activity?.SetTag("input.device", "mouse");

            WindowEntity targetWindow = windowEntity;

            if (hit != null) {
                targetWindow = WindowHelper.GetClickedWindow(hit.Value.collider);
            }
            
            // Nothing clickable was found: the activity is marked Ok and no state changes.
            if (targetWindow == null)
            {
                activity?.SetTag("window.not.found", false);
                activity?.SetStatus(ActivityStatusCode.Ok);
                return;
            }

            // Add window details to activity
            activity?.SetTag("window.id", targetWindow.windowSettings.guid);
            activity?.SetTag("window.title", targetWindow.windowSettings?.title);

            // If windows differ
            if (activeWindow != targetWindow)
            {
                // Reset out old window
                if (activeWindow != null) {
                    Telemetry.TracingUtility.AddEvent("mouse.window.reset_previous");
                    await ResetMouseWindow();
                }

                // Set new window
                activeWindow = targetWindow;
                Telemetry.TracingUtility.AddEvent("mouse.new.active_window");

                previousPosition = activeWindow.transform.position;
                Telemetry.TracingUtility.AddEvent("mouse.set.previous.position");

                gameManager.activeWindow = activeWindow;

                // Activate webview
                if (activeWindow.windowType == WindowType.App) {
                    activeWindow.webviewController.webViewPrefab.isActive = true;
                    Telemetry.TracingUtility.AddEvent("webview.activated");
                }
                activeWindow.headerEntity.headerUi.SetHeaderColor(true);
                Telemetry.TracingUtility.AddEvent("window.header.changed");
            }
            
            // Set Double click for onto window
            if (Mouse.current.leftButton.wasPressedThisFrame && activeWindow != null && !isDoubleClick)
            {
                SetDoubleClick();
            }

            // Navigation mode on
            if (isDoubleClick)
            {
                // stop any leftover motion
                cameraController.scrollVelocity = Vector2.zero;
                Telemetry.TracingUtility.AddEvent("mouse.window.navigation_mode");

                if (activeWindow.windowType == WindowType.App) {
                    activeWindow.webviewController.SetWebviewActive(false);
                    Telemetry.TracingUtility.AddEvent("webview.deactivated");
                }
                StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(true, 0.5f));
                Telemetry.TracingUtility.AddEvent("trackpad.plugin.started");

                isHeaderHit = false;
                isDragging = false;

                return;
            }
            
            activeWindow.controlWindow.controlWindowUi.SetSelectedButtons();
            Telemetry.TracingUtility.AddEvent("window.ui.changed");

            // Set offset position for dragging
            Vector3 mousePosition = WindowHelper.GetMouseWorldOnPlane(activeWindow.transform.position.z, cameraController.mainCamera);
            // Both offsets use the mouse point on the window's z plane, which FixedUpdate uses
            // again while dragging.
            dragOffset = activeWindow.transform.position - mousePosition;
            cameraDistance = cameraController.transform.position - WindowHelper.GetMouseWorldOnPlane(activeWindow.transform.position.z, cameraController.mainCamera);
            
            activity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError($"Error in SetActiveWindow: {ex.Message}");
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "mouse.window.activate");
            // Logs and tags the activity, then rethrows so the traced caller also sees the
            // failure.
            throw;
        }
    }

    /// <summary>
    /// Runs the reset inside a traced operation with fixed component tags.
    /// </summary>
    public async Task ResetMouseWindow()
    {
        await Telemetry.TracingUtility.TraceOperationAsync(
            operationName: "reset.mouse.window",
            operation: async (activity) => {
                await ExecuteResetMouseWindow(activity);
            },
            tags: new Dictionary<string, object> {
                { "component", "MouseWindowRules" },
                { "operation.type", "reset_mouse_window" },
                { "service.name", "oa-app" }
            }
        );
    }


    public async Task ExecuteResetMouseWindow(Activity activity)
    {
        try
        {
            // Calling this with no active window only marks the activity Ok.
            if (activeWindow != null) {

                activity?.SetTag("window.id", activeWindow.windowSettings.guid);
                activity?.SetTag("window.title", activeWindow.windowSettings?.title);
                
                // UI
                activeWindow.controlWindow.controlWindowUi.SetDefaultButtons();
                Telemetry.TracingUtility.AddEvent("window.ui.reset");
                
                // Cleanup state
                gameManager.controlHeaderState.isFullScreen = false;
                Telemetry.TracingUtility.AddEvent("fullscreen.disabled");
                
                // Webview and plugin states
                if (activeWindow.windowType == WindowType.App) {
                    activeWindow.webviewController.SetWebviewActive(false);
                    Telemetry.TracingUtility.AddEvent("webview.disabled");
                    activeWindow.webviewController.webViewPrefab.isActive = false;
                    Telemetry.TracingUtility.AddEvent("disable.webview");
                }
                StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(true, 0.5f));
                Telemetry.TracingUtility.AddEvent("mouse.plugin.started");
                
                // Reset visual indicators
                activeWindow.headerEntity.headerUi.SetHeaderColor(false);
                Telemetry.TracingUtility.AddEvent("window.header.changed.inactive");
                
                // State saving
                if (gameManager.initHttp.workspaces != null) {
                    // Cache visual data
                    activeWindow.SetWindowSettings(activeWindow, workspaceId: gameManager.workspaceController.currentWorkspace.workspaceId);
                    Telemetry.TracingUtility.AddEvent("window.state.persisted");
                    
                    await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(activeWindow);
                    Telemetry.TracingUtility.AddEvent("window.state.saved");
                }

                // Clean out active window
                previousPosition = activeWindow.transform.position;
                isDoubleClick = false;
                isDragging = false;
                activeWindow = null;
                gameManager.activeWindow = null;
                
                activity?.SetStatus(ActivityStatusCode.Ok);
            } else {
                activity?.SetTag("window.not.found", false);
                activity?.SetStatus(ActivityStatusCode.Ok);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError($"Error in ResetMouseWindow: {ex.Message}");
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "mouse.window.reset");
            throw;
        }
    }
    
    // Checks for double click threshold
    private void SetDoubleClick() {
        if (isHeaderHit) {
            float timeSinceLastTap = Time.time - lastTapTime;
            isDoubleClick = timeSinceLastTap <= timeThreshold;
            lastTapTime = Time.time;
        }
    }
}
