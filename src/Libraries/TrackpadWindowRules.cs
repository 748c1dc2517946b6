/*
 * Selects a window when a header or webview is clicked with trackpad input, then drives it. A
 * double tap on the header enters navigation mode: pans move the window, the camera follows at the
 * screen edge, and pinch zoom changes the camera zoom. Update reads input and sets target
 * positions, and FixedUpdate eases the window's rigidbody toward them. SetActiveWindow and
 * ResetTrackpadWindow switch the active window, toggling its colliders, webview, header colour and
 * the trackpad plugin, and a reset saves the window when workspace data is loaded. Both run inside
 * tracing activities and rethrow after logging.
 */
using UnityEngine;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using System.Diagnostics;
using Telemetry;
using static Telemetry.TracingUtility;
using System;

public class TrackpadWindowRules : MonoBehaviour
{
  CameraController cameraController;
  GameManager gameManager;
  Ray ray;

  int headerBorderMask;
  int webviewBorderMask;
  /// <summary>
  /// The comparison in SetDoubleTap is inclusive, so a gap of exactly 0.5 s still counts.
  /// </summary>
  private float timeThreshold = 0.5f; // Time threshold for double tap in seconds
  private float lastTapTime;
  public WindowEntity activeWindow;

  public float panSpeed = 2f;
  float decay = 3f;
  public bool isDoubleTap = false;
  public bool escPressed = false;
  public bool isOverlapped = false;
  bool isHeaderHit;

  /// <summary>
  /// Set on a single-tap selection to the camera position minus the mouse point projected onto the
  /// window's depth plane.
  /// </summary>
  Vector3 cameraDistance;

  void Awake()
  {
    // GameManager must be on this same GameObject, and a Player-tagged object must carry a
    // CameraController; Update uses both without null checks.
    gameManager = GetComponent<GameManager>();
    cameraController = GameObject.FindWithTag("Player").GetComponent<CameraController>();
    // The two masks are OR-ed in every raycast below, so one cast can hit either layer.
    headerBorderMask = LayerMask.GetMask("Header");
    webviewBorderMask = LayerMask.GetMask("Webview");
  }

  /// <summary>
  /// Code after an await resumes only when that task finishes, and Unity can start further Update
  /// calls in the meantime.
  /// </summary>
  async void Update()
  {
    // Any left click clears the UI selection so no UI element keeps focus.
    if (Mouse.current.leftButton.wasPressedThisFrame)
      EventSystem.current.SetSelectedGameObject(null);

    // While full screen, no selection, panning, zoom or escape handling runs.
    if (gameManager.controlHeaderState.isFullScreen) return;

    ray = cameraController.mainCamera.ScreenPointToRay(Input.mousePosition);

    // Set the active window to the window that was clicked on
    if (Mouse.current.leftButton.wasPressedThisFrame && cameraController.inputState == InputState.Trackpad && gameManager.cursorController.isDefaultCursor && Physics.Raycast(ray, out var hit, Mathf.Infinity, headerBorderMask | webviewBorderMask))
    {
      // Recorded for SetDoubleTap, where only header clicks count toward a double tap.
      isHeaderHit = hit.collider.tag == "Header";
      await TracingUtility.TraceOperationAsync("trackpad.window.activate", async (activity) =>
      {
        await SetActiveWindow(activity: activity, hit: hit);
      }, new Dictionary<string, object>
      {
        ["component"] = nameof(TrackpadWindowRules),
        ["operation.type"] = "set_active_window",
        ["service.name"] = "oa-app"
      });
    }

    // Logic for if the active window is set
    if (activeWindow != null)
    {
      // A click that hits neither layer while a window is active counts as escape. The escape
      // branch below acts on it once the pan stops.
      if (Mouse.current.leftButton.wasPressedThisFrame && cameraController.inputState == InputState.Trackpad && gameManager.cursorController.isDefaultCursor && !Physics.Raycast(ray, out var _, Mathf.Infinity, headerBorderMask | webviewBorderMask))
      {
        escPressed = true;
      }

      // Panning needs either delta above 1 in magnitude.
      if (Mathf.Abs(gameManager.trackpadUtilities.panDeltaX) > 1f || Mathf.Abs(gameManager.trackpadUtilities.panDeltaY) > 1f)
      {
        if (Keyboard.current.escapeKey.wasPressedThisFrame) escPressed = true;
        if (escPressed) return; // Debounce the escape key so it doesn't pan

        if (isDoubleTap)
        {
          // The window target is clamped against the rigidbody's current position, not the
          // transform's.
          Vector3 newTargetPos = gameManager.trackpadUtilities.GetTargetPosition(true, cameraController.lastZoom, activeWindow.gameObject);
          activeWindow.targetPosition = cameraController.GetFloorClamp(activeWindow.rb.position, newTargetPos);


          Vector3 newCameraPos = gameManager.trackpadUtilities.GetTargetPosition(true, cameraController.lastZoom, cameraController.gameObject);

          // The camera's current z is kept, so panning does not change its depth.
          Vector3 proposedCameraTarget = new Vector3(newCameraPos.x, newCameraPos.y, cameraController.targetPosition.z);

          // The camera follows only when the window sits at a viewport edge and the move pushes
          // outward; otherwise only the window moves.
          if (IsWindowAtBorder(proposedCameraTarget))
          {
            cameraController.targetPosition = proposedCameraTarget;
          }
        }

      }

      // This runs only in navigation mode. Storing the new zoom in lastZoom below stops it firing
      // again until the zoom changes.
      if (cameraController.lastZoom != gameManager.trackpadUtilities.zoom && isDoubleTap)
      {
        cameraController.scrollVelocity = Vector2.zero;
        // Example: a zoom of 0.5 sets the scroll velocity to (0, 500).
        cameraController.scrollVelocity += gameManager.trackpadUtilities.zoom * Vector2.up * 1000;

        // The value is added to the existing target rather than replacing it.
        activeWindow.targetPosition += gameManager.trackpadUtilities.GetTargetPosition(false, cameraController.lastZoom, activeWindow.gameObject);

        cameraController.lastZoom = gameManager.trackpadUtilities.zoom;
        cameraController.SetZoomState(cameraController.lastZoom);
      }

      // Escape statement
      if (Mathf.Abs(gameManager.trackpadUtilities.panDeltaX) < 1f && Mathf.Abs(gameManager.trackpadUtilities.panDeltaY) < 1f)
      {
        // Both deltas must be below 1. An escape pressed mid-pan is stored in escPressed and
        // handled here once panning stops. A delta of exactly 1 neither pans nor escapes.
        if (escPressed || Keyboard.current.escapeKey.wasPressedThisFrame)
        {
          if (activeWindow != null)
          {
            // The camera is reset first, then the window reset is awaited.
            cameraController.ResetCamera();
            await ResetTrackpadWindow();
          }
        }
      }

      if (Mouse.current.leftButton.wasReleasedThisFrame)
      {
        // Releasing the button clears both flags, so the next click starts fresh.
        escPressed = false;
        isHeaderHit = false;
      }
    }
  }

  public void FixedUpdate()
  {
    // Smooth all interpolation
    if (activeWindow != null)
    {
      if (activeWindow.targetPosition != activeWindow.rb.position)
      {
        // Example: scrollDecay 10 and a fixed step of 0.02 s give 1 - e^-0.2 ≈ 0.18, so the window
        // covers about 18% of the remaining distance each step.
        Vector3 smoothedPosition = Vector3.Lerp(activeWindow.rb.position, activeWindow.targetPosition, 1 - Mathf.Exp(-cameraController.scrollDecay * Time.fixedDeltaTime));
        // The rigidbody and the transform are each clamped from their own current position.
        activeWindow.rb.MovePosition(cameraController.GetFloorClamp(activeWindow.rb.position, smoothedPosition));
        activeWindow.transform.position = cameraController.GetFloorClamp(activeWindow.transform.position, smoothedPosition);
      }
    }
  }

  /// <summary>
  /// A raycast hit, when given, decides the window and overrides windowEntity. When no window is
  /// found, the activity is marked Error and no state changes.
  /// </summary>
  public async Task SetActiveWindow(Activity activity, RaycastHit? hit = null, WindowEntity windowEntity = null)
  {
    try
    {
      activity?.SetTag("input.device", "trackpad");
      WindowEntity windowClicked = windowEntity;

      if (hit.HasValue)
      {
        windowClicked = WindowHelper.GetClickedWindow(hit.Value.collider);
      }

      if (windowClicked == null)
      {
        activity?.SetTag("window.not.found", false);
        activity?.SetStatus(ActivityStatusCode.Error);
        return;
      }

      activity?.SetTag("window.id", windowClicked.windowSettings.guid);
      activity?.SetTag("window.title", windowClicked.windowSettings?.title);

      //If the active window is the current window, we don't need to do anything.
      if (activeWindow != windowClicked)
      {

        // If there is an active window, reset its state
        if (activeWindow != null)
        {
          // The previous window is fully reset and awaited before the new one is assigned, because
          // the reset clears activeWindow.
          AddEvent("trackpad.window.reset_previous");
          await ResetTrackpadWindow();
        }

        activeWindow = windowClicked;
        AddEvent("trackpad.new.active_window");

        // GameManager keeps a copy of the active window; the reset clears both.
        gameManager.activeWindow = activeWindow;
        if (activeWindow.windowType == WindowType.App)
        {
          activeWindow.webviewController.webViewPrefab.isActive = true;
          AddEvent("webview.activated");
        }
        activeWindow.headerEntity.headerUi.SetHeaderColor(true);
        AddEvent("window.header.changed.active");
      }

      // Disabling is immediate; the reset re-enables the colliders after 0.25 s.
      StartCoroutine(SetCollider(activeWindow, false));

      // A tap is counted only when the left button went down this frame.
      if (Mouse.current.leftButton.wasPressedThisFrame && activeWindow != null)
      {
        // Handle double tap detection
        if (!isDoubleTap)
        {
          SetDoubleTap();
        }
      }

      // isDoubleTap stays true until the reset clears it. In navigation mode the webview is turned
      // off, the trackpad plugin started, and control taken back from the mouse rules.
      if (isDoubleTap)
      {
        AddEvent("trackpad.window.navigation_mode");

        if (activeWindow.windowType == WindowType.App)
        {
          activeWindow.webviewController.SetWebviewActive(false);
          AddEvent("webview.deactivated");
        }

        StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(true, 0.5f));
        AddEvent("trackpad.plugin.started");

        // Send control of window/trackpad back to mouse
        await gameManager.mouseWindowRules.ResetMouseWindow();
        AddEvent("mouse.window.reset");
      }
      else
      {
        // Single tap: records the camera's offset from the mouse point and shows the selected
        // button set.
        cameraDistance = cameraController.transform.position - WindowHelper.GetMouseWorldOnPlane(activeWindow.transform.position.z, cameraController.mainCamera);
        activeWindow.controlWindow.controlWindowUi.SetSelectedButtons();
        AddEvent("window.ui.changed");
      }

      activity?.SetStatus(ActivityStatusCode.Ok);
      windowClicked = null;
    }
    catch (Exception e)
    {
      UnityEngine.Debug.LogError("Error in SetActiveWindow: " + e.Message);
      TelemetryHelper.SetCatchExceptionTag(activity, e, "trackpad.window.activate");
      throw;
    }
  }

  public void SetWorkspaceParent()
  {
  }

  public void SetCameraParent()
  {
  }

  /// <summary>
  /// Wraps ExecuteResetTrackpadWindow in its own tracing activity.
  /// </summary>
  public async Task ResetTrackpadWindow()
  {
    await Telemetry.TracingUtility.TraceOperationAsync("reset.trackpad.window", async (activity) =>
    {
      await ExecuteResetTrackpadWindow(activity);
    }, new Dictionary<string, object>
    {
      ["component"] = nameof(TrackpadWindowRules),
      ["operation.type"] = "reset_trackpad_window",
      ["service.name"] = "oa-app"
    });
  }

  public async Task ExecuteResetTrackpadWindow(Activity activity)
  {
    try
    {
      // With no active window it returns Ok, so repeated calls do nothing.
      if (activeWindow == null)
      {
        activity?.SetTag("window.not.found", false);
        activity?.SetStatus(ActivityStatusCode.Ok);
        return;
      }

      // Clearing the tap time stops a later tap from pairing with one made before the reset,
      // except within the first 0.5 s of play.
      lastTapTime = 0;

      // Add window details
      activity?.SetTag("window.id", activeWindow.windowSettings.guid);
      activity?.SetTag("window.title", activeWindow.windowSettings?.title);


      // Enable the rb collider
      StartCoroutine(SetCollider(activeWindow, true));
      // The coroutine waits 0.25 s, so this event is logged before the colliders are actually
      // enabled.
      TracingUtility.AddEvent("colliders.enabled");

      // Return to default UI of the window
      activeWindow.controlWindow.controlWindowUi.SetDefaultButtons();
      TracingUtility.AddEvent("window.ui.reset");

      // Make sure window is not full screen
      gameManager.controlHeaderState.isFullScreen = false;
      TracingUtility.AddEvent("fullscreen.disabled");

      // Set webview inactive if app
      if (activeWindow.windowType == WindowType.App)
      {
        activeWindow.webviewController.SetWebviewActive(false);
        TracingUtility.AddEvent("webview.disabled");

        activeWindow.webviewController.webViewPrefab.isActive = false;
        TracingUtility.AddEvent("disable.webview");
      }

      StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(true, 0.5f));
      TracingUtility.AddEvent("trackpad.plugin.started");


      // Set header as not active visual state
      activeWindow.headerEntity.headerUi.SetHeaderColor(false);
      TracingUtility.AddEvent("window.header.changed.inactive");

      // Only save window if authenticated
      if (gameManager.initHttp.workspaces != null)
      {
        // Reset window settings
        activeWindow.SetWindowSettings(activeWindow, "", gameManager.workspaceController.currentWorkspace.workspaceId, "", "", "");

        // Settings are rewritten with the current workspace id and empty strings, then the save
        // request is queued and awaited.
        TracingUtility.AddEvent("window.state.persisted");


        // Save the state first before resetting the active window
        await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(activeWindow, true);
        TracingUtility.AddEvent("window.state.saved");
      }

      // Reset variables
      isDoubleTap = false;
      // These are cleared only after the save await, so until then Update still sees the window as
      // active.
      escPressed = false;
      isOverlapped = false;

      activeWindow = null;
      gameManager.activeWindow = null;

      activity?.SetStatus(ActivityStatusCode.Ok);
    }
    catch (System.Exception e)
    {
      UnityEngine.Debug.LogError("Error in ResetTrackpadWindow: " + e.Message);
      TelemetryHelper.SetCatchExceptionTag(activity, e, "trackpad.window.reset");
      throw;
    }
  }

  /// <summary>
  /// Takes the window as a parameter, so a delayed enable still reaches it after activeWindow has
  /// been nulled. Every entry in borders must have a BoxCollider.
  /// </summary>
  IEnumerator SetCollider(WindowEntity activeWindow, bool status)
  {
    if (status) yield return new WaitForSeconds(0.250f);


    activeWindow.boxCollider.enabled = status;
    for (int i = 0; i < activeWindow.borders.Length; i++)
    {
      activeWindow.borders[i].GetComponent<BoxCollider>().enabled = status;
    }
  }

  /// <summary>
  /// Example: header taps at 10.0 s and 10.4 s are 0.4 s apart, which sets isDoubleTap; taps at
  /// 10.0 s and 10.6 s do not. Clicks off the header leave lastTapTime unchanged.
  /// </summary>
  void SetDoubleTap()
  {
    if (isHeaderHit)
    {
      float timeSinceLastTap = Time.time - lastTapTime;

      if (timeSinceLastTap <= timeThreshold)
      {
        if (!isDoubleTap)
        {
          isDoubleTap = true;
        }
      }

      lastTapTime = Time.time;
    }
  }

  /// <summary>
  /// Acts only on an active window parented under the Player object and outside navigation mode.
  /// Casts 100 units behind the window; on hitting another Window it pulls the active window
  /// forward and pushes the hit window back 2 units. isOverlapped blocks repeats until a cast
  /// misses.
  /// </summary>
  void OverlappedWindow()
  {
    if (activeWindow != null && !isDoubleTap)
    {
      if (activeWindow.transform.parent.CompareTag("Player"))
      {
        // Cast a ray in the direction of the active window
        Vector3 rayOrigin = activeWindow.transform.position;

        UnityEngine.Debug.DrawRay(rayOrigin, -activeWindow.transform.forward * 100, Color.red);
        // Perform the raycast
        if (Physics.Raycast(rayOrigin, -activeWindow.transform.forward, out RaycastHit hit, 100))
        {
          // If the raycast hits another window, move the active window to the same z position as the hit window
          if (hit.collider.CompareTag("Window") && hit.collider.gameObject != activeWindow.gameObject)
          {
            if (!isOverlapped)
            {
              // Move the active window to the same z position as the hit window
              float z = hit.transform.position.z - WindowEntity.cameraOffset;
              // Example: camera z -50, hit z -42, cameraOffset 3 give z = -45. Since 50 - 45 = 5 <
              // 15, z becomes -50 + 3 = -47.
              if (Mathf.Abs(cameraController.transform.position.z) - Mathf.Abs(z) < 15)
              {
                z = cameraController.transform.position.z + WindowEntity.cameraOffset;
              }
              activeWindow.transform.position = new Vector3(activeWindow.transform.position.x, activeWindow.transform.position.y, z);

              // Move the hit window to the same z position as the active window
              hit.transform.position = new Vector3(hit.transform.position.x, hit.transform.position.y, hit.transform.position.z + 2);

              isOverlapped = true;
            }
          }
        }
        else
        {
          if (isOverlapped)
          {
            isOverlapped = false;
          } // Reset overlap if not overlapping
        }
      }
    }
  }

  /// <summary>
  /// Uses the viewport position of the window's centre. Returns true only when the window is within
  /// 0.05 of an edge and the camera move points outward on that axis. Example: window at viewport x
  /// 0.97 and a move to the right returns true.
  /// </summary>
  bool IsWindowAtBorder(Vector3 finalPosition)
  {
    // Get the active window's dimensions
    Vector3 windowPosition = cameraController.mainCamera.WorldToViewportPoint(activeWindow.transform.position);

    // Add a small tolerance to avoid clamping from tiny deltas
    float tolerance = 0.05f; // Adjust as needed

    Vector3 transitionDirection = (finalPosition - cameraController.targetPosition).normalized;

    bool hitLeftBorder = windowPosition.x < tolerance;
    bool hitRightBorder = windowPosition.x > (1f - tolerance);
    bool hitBottomBorder = windowPosition.y < tolerance;
    bool hitTopBorder = windowPosition.y > (1f - tolerance);

    if (hitLeftBorder && transitionDirection.x < 0)
    {
      return true;
    }

    if (hitRightBorder && transitionDirection.x > 0)
    {
      return true;
    }

    if (hitBottomBorder && transitionDirection.y < 0)
    {
      return true;
    }

    if (hitTopBorder && transitionDirection.y > 0)
    {
      return true;
    }

    return false;
  }
}
