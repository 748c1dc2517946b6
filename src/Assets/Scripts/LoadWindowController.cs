/*
 * Restores saved workspaces at startup while driving a splash-screen progress bar.
 * LoadWorkspacesWithApps first loads workspace settings and runs a portfolio loading phase. It
 * then rebuilds every open window, windowlet and portal from the JSON stored on the "Main"
 * workspace, and runs a second progress phase over the collected window titles. In every case it
 * then resets workspace state and hides the splash screen. InitializePortfolio and the callback of
 * its progress coroutine both write the _progress field, so one phase can carry on a bar the other
 * has already moved.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using Vuplex.WebView;

/// <summary>
/// Expects a PersistencyManager on the same GameObject, which supplies the game manager and the
/// controllers it uses.
/// </summary>
public class LoadWindowController : MonoBehaviour
{
    private PersistencyManager persistencyManager;
    private InitHttp initHttp;
    private InstantiateWindowController instantiateWindowController;
    private WorkspaceController workspaceController;
    /// <summary>
    /// Each non-portal window or windowlet adds 2.5 seconds, and the total sets the final wait in
    /// LoadWorkspacesWithApps. It is not reset there, so it starts from whatever value it already
    /// holds.
    /// </summary>
    public float offsetTimer; // Timer to delay the initialization
    private HttpRequestNode httpRequestNode;
    /// <summary>
    /// Progress percentage from 0 to 100. The coroutine callback writes it during the portfolio
    /// phase, and the smoothing loop in InitializePortfolio continues from that value.
    /// </summary>
    private float _progress;

    /// <summary>
    /// Unity calls Awake before Start, so PersistencyManager.Awake has already set gameManager by
    /// the time it is read here.
    /// </summary>
    public void Start()
    {
        persistencyManager = GetComponent<PersistencyManager>();
        initHttp = FindFirstObjectByType<InitHttp>();
        instantiateWindowController = persistencyManager.gameManager.instantiateWindowController;
        httpRequestNode = initHttp.httpRequestNode;
    }

    /// <summary>
    /// Seconds per title passed to the progress coroutine for the single "Portfolio" entry.
    /// </summary>
    private static int avgInitializationTime = 60;
    /// <summary>
    /// Delay between progress-bar steps; 17 ms gives roughly 60 updates per second.
    /// </summary>
    private static int msPerFrame = 17; // miliseconds;

    /// <summary>
    /// Declared async void, so callers cannot await it. Any exception is caught below and logged,
    /// and the code after finally still hides the splash screen and marks the state Ready.
    /// </summary>
    public async void LoadWorkspacesWithApps()
    {
        try
        {
            // Load saved configs
            await Task.Delay(1000); // Wait loading bar to load
            // Settings must be loaded before the portfolio phase and before initHttp.workspaces is
            // read below.
            await persistencyManager.loadWorkspaceController.LoadWorkspaceSettings();
            // Waits until the active window's web view has initialized and the bar has been driven
            // to 100%.
            await InitializePortfolio(true, avgInitializationTime, new List<string>() {"Portfolio"});
            await Task.Delay(1000); // Wait for portfolio to close and destroy windows in scene.
            initHttp.appInstallationStates = AppInstallationStates.InitializingWindow;

            var largestZ = 0f;

            // Only workspaces named "Main" are restored. Any other workspace, and any null entry,
            // is skipped.
            if (initHttp.workspaces != null)
            {
                foreach (var workspace in initHttp.workspaces)
                {
                    if (workspace != null && workspace.Name == "Main")
                    {
                        // The "tutorialguid" window is handled separately, before the regular app
                        // windows.
                        LoadWindowsWorkspace(workspace);

                        //instantiate windows with apps
                        foreach (var app in workspace.Apps)
                        {
                            // Settings may be null or a non-array JSON kind, and both are skipped.
                            // Only an array is read as a list of windows.
                            if (app.Value.Settings != null)
                            {
                                var windowSettings = app.Value.Settings.Value;
                                if (windowSettings.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var window in windowSettings.EnumerateArray())
                                    {
                                        // Properties read with GetProperty are required. If one is
                                        // missing, a KeyNotFoundException leaves all the loops,
                                        // and the rest of the windows are not loaded. Properties
                                        // read with TryGetProperty fall back to an empty string.
                                        var windowProps = window.GetProperty("props");
                                        
                                        // Windows whose status is 1 are not restored, and their
                                        // titles are not added to the progress list.
                                        if (windowProps.GetProperty("status").GetInt32() == 1)
                                            continue;
                                        
                                        string windowId = window.GetProperty("id").GetString();
                                        string appId = windowProps.GetProperty("appid").GetString();

                                        JsonElement position = windowProps.GetProperty("position");
                                        JsonElement portalWorkspacePosition = windowProps.GetProperty("portal_workspace_position");
                                        JsonElement size = windowProps.GetProperty("size");
                                        
                                        var windowTitle = windowProps.GetProperty("name").GetString();
                                        var url = windowProps.GetProperty("url").GetString();
                                        var propertyId = windowProps.GetProperty("propertyid").GetString();
                                        var windowType = windowProps.TryGetProperty("window_type", out var windowTypeProp) ? windowTypeProp.GetString() : "";
                                        string windowWorkspaceId = windowProps.TryGetProperty("workspaceid", out var workspaceIdProp) ? workspaceIdProp.GetString() : "";
                                        var portalWorkspaceId = windowProps.TryGetProperty("portal_workspace_id", out var portalWorkspaceIdProp) ? portalWorkspaceIdProp.GetString() : "";
                                        listOfWindowTitles.Add(windowTitle);

                                        // Position, portal position and size must each be JSON
                                        // number arrays with at least three elements. Otherwise
                                        // the indexing or GetSingle throws.
                                        var positionVec = new Vector3(position[0].GetSingle(), position[1].GetSingle(),
                                            position[2].GetSingle());
                                        var portalWorkspacePositionVec = new Vector3(portalWorkspacePosition[0].GetSingle(), portalWorkspacePosition[1].GetSingle(),
                                            portalWorkspacePosition[2].GetSingle());
                                        var sizeVec = new Vector3(size[0].GetSingle(), size[1].GetSingle(),
                                            size[2].GetSingle());

                                        // Portal windows are awaited and do not add to
                                        // offsetTimer. Other windows add 2.5 s each. For example,
                                        // two apps with one windowlet each make 4 × 2.5 = 10 s, so
                                        // the wait below becomes 12 000 ms when the timer starts
                                        // at 0.
                                        if (windowType == WindowType.Portal.ToString())
                                        {
                                            await persistencyManager.gameManager.instantiateWindowController
                                                .InstantiatePortalWindow(windowId, appId, windowTitle, portalWorkspaceId, windowWorkspaceId,
                                                    positionVec, portalWorkspacePositionVec, sizeVec);
                                        }
                                        else
                                        {
                                            offsetTimer += 2.5f;

                                            persistencyManager.gameManager.instantiateWindowController.InstantiateApp(
                                                windowWorkspaceId, windowId,
                                                appId, propertyId, name: windowTitle, url: url, position: positionVec,
                                                size: sizeVec,
                                                instantiatedAtRuntime: true,
                                                isWindowlet: false,
                                                isPortal: false);

                                            // Windowlets are nested under their parent window's
                                            // props. Each is created in the parent's workspace
                                            // with an empty windowId.
                                            if (windowProps.TryGetProperty("windows", out var windowlets))
                                            {
                                                foreach (var windowlet in windowlets.EnumerateArray())
                                                {
                                                    var windowletProps = windowlet.GetProperty("props");
                                                    var windowletName = windowletProps.GetProperty("name").GetString();
                                                    var windowletPropertyId = windowletProps.GetProperty("propertyid").GetString();
                                                    var windowletAppId = windowletProps.GetProperty("appid").GetString();
                                                    var windowletPosition = windowletProps.GetProperty("position");
                                                    var windowletSize = windowletProps.GetProperty("size");
                                                    var windowletUrl = windowletProps.GetProperty("url").GetString();

                                                    var windowletPositionVec = new Vector3(windowletPosition[0].GetSingle(), windowletPosition[1].GetSingle(),
                                                        windowletPosition[2].GetSingle());
                                                    var windowletSizeVec = new Vector3(windowletSize[0].GetSingle(), windowletSize[1].GetSingle(),
                                                        windowletSize[2].GetSingle());

                                                    listOfWindowTitles.Add(windowletName);

                                                    offsetTimer += 2.5f;

                                                    persistencyManager.gameManager.instantiateWindowController
                                                        .InstantiateApp(windowWorkspaceId, windowId: "", appId: windowletAppId,
                                                            propertyId: windowletPropertyId, name: windowletName,
                                                            url: windowletUrl,
                                                            position: windowletPositionVec,
                                                            size: windowletSizeVec, instantiatedAtRuntime: true, isWindowlet: true, isPortal:false);
                                                }
                                            }
                                        }
                                        
                                        // The largest z seen among the restored windows is tracked
                                        // only for logging.
                                        if (positionVec.z > largestZ)
                                        {
                                            largestZ = positionVec.z;
                                            Debug.Log($"largestZ: {largestZ}");
                                        }
                                        
                                        // Leaves one second between windows, so each instantiation
                                        // can start before the next one.
                                        await Task.Delay(1000);
                                    }
                                }
                            }
                        }

                        persistencyManager.gameManager.splashScreenController.UpdateVersionText("");
                        
                        // The second progress phase runs over every collected title at 2.5 s each.
                        // With no titles, only the loading text is set.
                        if (listOfWindowTitles.Count > 0)
                        {
                            await InitializePortfolio(false, 2.5f, listOfWindowTitles);
                        }
                        else
                        {
                            persistencyManager.gameManager.splashScreenController.UpdateLoadingText("Starting OA-App");
                        }
                        
                        // The window phase of InitializePortfolio returns straight away while its
                        // coroutine keeps running, so this delay is what holds the splash screen
                        // up.
                        await Task.Delay((int)(offsetTimer * 1000) +
                                         2000); // Wait for WinMgr to calculate the window positions
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error in LoadWorkspacesWithApps: " + ex.Message);
        }
        finally
        {
            // These steps run even after a caught error, so the portfolio button and workspace
            // selection are always restored.
            await persistencyManager.gameManager.webviewUtility.SetPortfolioActionWindowButton();

            persistencyManager.gameManager.workspaceController.SetPreviousWorkspace();

            // Re-announces the current workspace after SetPreviousWorkspace, with the flag set to
            // true.
            persistencyManager.gameManager.workspaceController.WorkspaceChanged(persistencyManager.gameManager.workspaceController.currentWorkspace, true);
        }

        persistencyManager.gameManager.splashScreenController.gameObject.SetActive(false);
        initHttp.appInstallationStates = AppInstallationStates.Ready;
    }
    
    /// <summary>
    /// In the portfolio phase (true), it waits for the active web view, stops the tracking
    /// coroutine and animates the bar to 100%. In the window phase (false), it only starts the
    /// coroutine and returns.
    /// </summary>
    private async Task InitializePortfolio(bool isPortfolioInitialization, float timePerWindow, List<string> windowTitles = null)
    {
        // Used only in the loading text, as "App" for the portfolio phase and "Window" for the
        // window phase.
        string category = isPortfolioInitialization ? "App" : "Window";

        initHttp.appInstallationStates = AppInstallationStates.InitializingPortfolio;
        persistencyManager.gameManager.splashScreenController
            .HandleOnAppInstallationStatesChanged(initHttp.appInstallationStates);

        // The coroutine reports progress as a fraction, which is scaled to a percentage. It is
        // started on this component, so the StopAllCoroutines call below ends it.
        StartCoroutine(persistencyManager.gameManager.splashScreenController.TrackLoadingProgress(windowTitles, timePerWindow,
            (progress, currentTitle) =>
            {
                var text = $"Initializing {currentTitle} {category}";

                text = "Starting OA-App";
                persistencyManager.gameManager.splashScreenController.UpdateLoadingText(text);

                persistencyManager.gameManager.splashScreenController.UpdateProgress(progress * 100);

                // Only the portfolio phase records progress, so the smoothing loop can continue
                // from where the coroutine stopped.
                if (isPortfolioInitialization)
                {
                    _progress = progress * 100;
                }
            }));

        if (!isPortfolioInitialization)
            return;
        
        // Holds the portfolio phase open until the active window's web view is ready, however far
        // the coroutine has got.
        await persistencyManager.gameManager.activeWindow.webviewController.webViewPrefab.WaitUntilInitialized();

        // Stops the tracking coroutine so it no longer writes _progress or the bar while the loop
        // below runs.
        StopAllCoroutines();

        // Each step adds between 1.1 and 2.3 points. Starting from 40, for example, that takes
        // about 27 to 55 steps of 17 ms, roughly half a second to one second.
        while (_progress < 100)
        {
            // Control the speed of progress increment with a random range of 1 to 3
            _progress += UnityEngine.Random.Range(1, 3) + UnityEngine.Random.Range(0.1f, 0.3f);
            persistencyManager.gameManager.splashScreenController.UpdateLoadingText($"Initializing {(windowTitles != null && windowTitles.Count > 0 ? windowTitles[0] : "")} {category}");
            // The clamp keeps the last step from showing more than 100%, because _progress can
            // overshoot 100.
            persistencyManager.gameManager.splashScreenController.UpdateProgress(Mathf.Clamp(_progress, 0, 100));

            // Delay to ensure the loading bar updates smoothly
            await Task.Delay(msPerFrame);
        }

        // Ensure the loading bar is at 100% at the end of the awaited task
        persistencyManager.gameManager.splashScreenController.UpdateProgress(100);
    }


    /// <summary>
    /// Searches the workspace's Windows array for the entry with id "tutorialguid" and, unless its
    /// status is 1, creates it with isWemCamCalibration set and an empty propertyId. It then calls
    /// HideInitialTutorialWindow.
    /// </summary>
    private void LoadWindowsWorkspace(Workspace workspace)
    {
        if (workspace.Windows != null)
        {
            if (workspace.Windows.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var window in workspace.Windows.Value.EnumerateArray())
                {
                    var id = window.GetProperty("id").GetString();
                    if (id == "tutorialguid")
                    {
                        var props = window.GetProperty("props");
                        if (props.GetProperty("status").GetInt32() != 1)
                        {
                            var appId = props.GetProperty("appid").GetString();
                            var position = props.GetProperty("position");
                            var size = props.GetProperty("size");
                            var name = props.GetProperty("name").GetString();
                            var url = props.GetProperty("url").GetString();
                            // If workspaceid is missing, an empty workspace id is used. All other
                            // properties read here are required.
                            var workspaceId = props.TryGetProperty("workspaceid", out var workspaceIdProperty)
                                ? workspaceIdProperty.GetString()
                                : "";

                            var positionVector = new Vector3(position[0].GetSingle(), position[1].GetSingle(),
                                position[2].GetSingle());
                            var sizeVector = new Vector3(size[0].GetSingle(), size[1].GetSingle(), size[2].GetSingle());

                            persistencyManager.gameManager.instantiateWindowController.InstantiateApp(workspaceId, id,
                                appId,
                                "", name: name, url: url, position: positionVector, size: sizeVector,
                                instantiatedAtRuntime: true, 
                                isWemCamCalibration: true, 
                                isWindowlet: false);
                            
                            persistencyManager.gameManager.instantiateWindowController.HideInitialTutorialWindow();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Filled with window and windowlet titles during loading, and passed to the second progress
    /// phase.
    /// </summary>
    public List<string> listOfWindowTitles = new();
}
