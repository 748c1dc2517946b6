/*
 * Serves as the place other components go to reach shared controllers. Awake first initializes
 * tracing with a new TelemetryService, then fills the public fields. Most come from components on
 * this GameObject, the camera controller comes from the object tagged Player, and the rest come
 * from the first object of each type found in the scene.
 */
using UnityEngine;
using Telemetry;

public class GameManager : MonoBehaviour
{
    public InstantiateWindowController instantiateWindowController;
    public WorkspaceController workspaceController;
    public WindowResizing windowResizing;
    public CursorController cursorController;
    public TrackpadWindowRules trackpadWindowRules;
    public MouseWindowRules mouseWindowRules;
    public ControlHeaderState controlHeaderState;
    public CameraController cameraController;
    /// <summary>
    /// Not assigned in Awake.
    /// </summary>
    public WindowEntity activeWindow;
    public InitHttp initHttp;
    public PersistencyManager persistencyManager;
    public ContainerAppsController containerAppsController;
    public SplashScreenController splashScreenController;
    public TrackpadUtilities trackpadUtilities;
    public HomebarController homebarController;
    public FrustumResolutionScaling frustumResolutionScaling;
    public WebviewUtility webviewUtility;

    private void Awake()
    {
        TracingUtility.Initialize(new TelemetryService());
        instantiateWindowController = GetComponent<InstantiateWindowController>();
        workspaceController = GetComponent<WorkspaceController>();
        windowResizing = GetComponent<WindowResizing>();
        cursorController = GetComponent<CursorController>();
        trackpadUtilities = GetComponent<TrackpadUtilities>();
        trackpadWindowRules = GetComponent<TrackpadWindowRules>();
        mouseWindowRules = GetComponent<MouseWindowRules>();
        controlHeaderState = GetComponent<ControlHeaderState>();
        // FindWithTag returns null when no active object has the Player tag, and the chained
        // GetComponent then throws. The scene therefore needs that object before this Awake runs.
        cameraController = GameObject
            .FindWithTag("Player")
            .GetComponent<CameraController>();
        // FindFirstObjectByType returns null when no such object exists, leaving the field null.
        initHttp = FindFirstObjectByType<InitHttp>();
        persistencyManager = FindFirstObjectByType<PersistencyManager>();
        containerAppsController =
            FindFirstObjectByType<ContainerAppsController>();
        splashScreenController = FindFirstObjectByType<SplashScreenController>();
        homebarController = FindFirstObjectByType<HomebarController>();
        frustumResolutionScaling = FindFirstObjectByType<FrustumResolutionScaling>();
        webviewUtility = GetComponent<WebviewUtility>();
    }
}
