/*
 * Holds the state of one window in a workspace: its type, its links to the webview, header,
 * control UI and portfolio, and a WindowSettings snapshot used for saving. Awake resolves the
 * rigidbody, collider and camera through scene tags, and Start links the parent workspace.
 * SetWindowSettings rebuilds the snapshot from the current transform and merges it with the values
 * it already holds. Windows whose name contains "Tutorial" have their borders hidden and their
 * webview turned off after a one-second delay.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

public class WindowEntity : MonoBehaviour
{
    public WindowType windowType = WindowType.App;

    public GameManager gameManager;
    public WebviewController webviewController;
    public HeaderEntity headerEntity;

    public GameObject bodyPanel;
    public BoxCollider headerCollider;
    public GameObject[] borders;
    public Rigidbody rb;
    public BoxCollider boxCollider;
    public Vector3 targetPosition;
    public WorkspaceEntity workspaceEntity;

    public ControlWindow controlWindow;
    public Canvas canvas;

    public bool isPortfolio;
    public List<WindowEntity> actionWindows = new List<WindowEntity>();

    public PortalEntity portalEntity;
    public bool isWebviewRendering = true;
    public WindowEntity parentPortfolio;

    public WindowSettings windowSettings = new WindowSettings();

    public int id;
    public string websocketId;
    public bool isActionWindow;
    public bool isWebviewInitialized = false;

    // How far in front of the camera a window stands
    public static float cameraOffset = 10f;


    /// <summary>
    /// Requires objects tagged "GameManager" and "Player" in the scene; targetPosition starts at
    /// the rigidbody's position, so movement code that eases toward it leaves the window in place
    /// until something sets a new target.
    /// </summary>
    private void Awake() {
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        rb = GetComponent<Rigidbody>();
        boxCollider = GetComponent<BoxCollider>();
        targetPosition = rb.position;

        canvas.worldCamera = GameObject.FindWithTag("Player").GetComponent<CameraController>().mainCamera;
    }

    void Start() {
        // The window must be parented directly under a WorkspaceEntity object, or workspaceEntity
        // stays null.
        workspaceEntity = transform.parent.gameObject.GetComponent<WorkspaceEntity>();
        if (name.Contains("Tutorial")) {
            // Hides the parent of the first border, which hides the whole border group, so borders
            // must hold at least one entry.
            borders[0].transform.parent.gameObject.SetActive(false);
            DisableWebview();
        }
    }

    /// <summary>
    /// Rebuilds settings on the given window, not on this instance. portalWorkspaceId and appId
    /// keep an existing non-empty value and take the argument only when the old one is empty. guid,
    /// propertyId and url take a non-empty argument and otherwise keep the old value. workspaceId
    /// is always overwritten. For example, a call with only workspaceId keeps guid, url and
    /// propertyId, but resets contentResolution to 1920x1080.
    /// </summary>
    public void SetWindowSettings(
        WindowEntity windowEntity,
        string portalWorkspaceId = "",
        string workspaceId = "",
        string appId = "",
        string id = "",
        string propertyId = "",
        int[] contentResolution = null,
        string url = "",
        bool isLoaded = false
    ) {
        // Only portal windows record their target workspace's position; other windows store {0, 0,
        // 0}.
        float[] portalWorkspacePosition = windowEntity.windowType == WindowType.Portal 
            ? new float[] { 
                windowEntity.portalEntity.workspaceEntity.transform.position.x,
                windowEntity.portalEntity.workspaceEntity.transform.position.y,
                windowEntity.portalEntity.workspaceEntity.transform.position.z }
            : new float[3];

        // Position, scale and title are always read fresh from the transform and header text, so
        // the snapshot matches the scene at the moment of the call.
        windowEntity.windowSettings = new WindowSettings {
            portalWorkspaceId = windowEntity.windowSettings.portalWorkspaceId == "" ? portalWorkspaceId : windowEntity.windowSettings.portalWorkspaceId,
            workspaceId = workspaceId,
            appId = windowEntity.windowSettings.appId == "" ? appId : windowEntity.windowSettings.appId,
            guid = id == "" ? windowEntity.windowSettings.guid : id,
            propertyId = propertyId == "" ? windowEntity.windowSettings.propertyId : propertyId,
            position = new float[] {
                windowEntity.transform.position.x,
                windowEntity.transform.position.y,
                windowEntity.transform.position.z
            },
            portalWorkspacePosition = portalWorkspacePosition,
            scale = new float[] {
                windowEntity.transform.localScale.x,
                windowEntity.transform.localScale.y,
                windowEntity.transform.localScale.z
            },
            contentResolution = contentResolution ?? new int[] { 1920, 1080 },
            url = url == "" ? windowEntity.windowSettings.url : url,
            title = windowEntity.headerEntity.title.text
        };
    }

    /// <summary>
    /// Waits one second, then deactivates the webview object; the caller in Start does not await
    /// it.
    /// </summary>
    async void DisableWebview() {
        await Task.Delay(1000);
        webviewController.gameObject.SetActive(false);
    }
}
