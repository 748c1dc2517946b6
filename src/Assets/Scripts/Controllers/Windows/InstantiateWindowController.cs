/*
 * Creates app, action and portal windows from prefabs, parents them under a workspace and links
 * them into the workspace, portfolio and portal lists. Every entry point goes through CreateWindow
 * for placement and list membership, then sets the window's settings. InstantiateApp and new
 * portals also queue save requests through the persistency manager. A portal also gets a nested
 * workspace that is detached into world space and lined up along x. Windowlets attach to the most
 * recent portfolio created by InstantiateApp, so load order matters. The cleanup methods later
 * prune destroyed windows and portals from these lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

public class InstantiateWindowController : MonoBehaviour
{
    public GameObject windowPrefab;
    public GameObject portalPrefab;
    public WorkspaceEntity mainWorkspace;
    /// <summary>
    /// The scene's tutorial window, copied as the template for calibration windows and hidden by
    /// HideInitialTutorialWindow.
    /// </summary>
    public WindowEntity tutorialWindow;
    /// <summary>
    /// The copy made from tutorialWindow by the last calibration load.
    /// </summary>
    public WindowEntity loadedTutorialWindow;
    /// <summary>
    /// Gap along x between nested portal workspaces, so they stay apart in the world.
    /// </summary>
    public float portalWorkspaceSpacing = 1000f;

    private GameManager gameManager;
    private WindowEntity portfolioWindow; // The last portfolio: the windowlets loaded after it are its action windows
    /// <summary>
    /// Every nested workspace created here after it is detached from its portal; used for placing
    /// new ones and for cleanup.
    /// </summary>
    private readonly List<WorkspaceEntity> portalWorkspaces = new List<WorkspaceEntity>();

    private void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }

    /// <summary>
    /// The workspace is looked up from workspaceId together with the main workspace and its portal
    /// list. Because the method is async void, it returns to its caller at the first await, and the
    /// caller cannot await the save.
    /// </summary>
    public async void InstantiateApp(string workspaceId, string windowId, string appId, string propertyId, string name, string url,
        Vector3 position = default, Vector3 size = default, bool instantiatedAtRuntime = false,
        bool isWemCamCalibration = false, bool isWindowlet = false, bool isPortal = false)
    {
        WorkspaceEntity workspaceEntity = GetWorkspaceEntity.GetPrevCurWorkspace(workspaceId, mainWorkspace.portalEntities, mainWorkspace);
        // A loaded tutorial window is a copy of the scene's one
        WindowEntity windowEntity = CreateWindow(isWemCamCalibration ? tutorialWindow.gameObject : windowPrefab, workspaceEntity, name, url, position, size);

        // Any name containing "Portfolio" (case-sensitive) marks a portfolio, which becomes the
        // parent for the windowlets loaded after it.
        windowEntity.isPortfolio = name.Contains("Portfolio");
        if (windowEntity.isPortfolio)
        {
            portfolioWindow = windowEntity;
        }
        // Precondition: a portfolio must have been created earlier by this method, since
        // SetActionWindow adds the windowlet to that portfolio's list.
        if (isWindowlet)
        {
            SetActionWindow(windowEntity, portfolioWindow);
        }
        if (isWemCamCalibration)
        {
            loadedTutorialWindow = windowEntity;
        }

        // An empty windowId means a new window, which gets a fresh GUID; loaded windows keep their
        // stored id.
        windowEntity.SetWindowSettings(windowEntity, workspaceId: workspaceEntity.workspaceId, appId: appId,
            id: windowId == "" ? Guid.NewGuid().ToString() : windowId, propertyId: propertyId, url: url);

        // A window opened by the user is saved at once
        if (!instantiatedAtRuntime)
        {
            await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity);
        }
    }

    public async Task InstantiateActionWindow(string title, Vector3 position, string url, bool isActionWindow, Vector3 size, int[] contentResolution, string propertyId)
    {
        // The parent portfolio here is whichever window is active when the call is made, not
        // portfolioWindow.
        WindowEntity portfolio = gameManager.activeWindow;
        WorkspaceEntity workspaceEntity = gameManager.workspaceController.currentWorkspace;
        WindowEntity windowEntity = CreateWindow(windowPrefab, workspaceEntity, title, url, position, size);

        if (isActionWindow)
        {
            SetActionWindow(windowEntity, portfolio);
        }

        // Action windows always get a new GUID and land in the current workspace.
        windowEntity.SetWindowSettings(windowEntity, workspaceId: workspaceEntity.workspaceId, id: Guid.NewGuid().ToString(),
            propertyId: propertyId, contentResolution: contentResolution, url: url);

        // Callers that await this task resume only after the new window's web view has
        // initialized.
        await windowEntity.webviewController.webViewPrefab.WaitUntilInitialized();
    }

    public async Task InstantiatePortalWindow(string windowId, string appId, string title, string portalWorkspaceId = "", string workspaceId = "",
        Vector3 position = default, Vector3 portalWorkspacePosition = default, Vector3 size = default)
    {
        // An empty workspaceId puts the portal in the current workspace; otherwise the workspace
        // is looked up as in InstantiateApp.
        WorkspaceEntity workspaceEntity = workspaceId == ""
            ? gameManager.workspaceController.currentWorkspace
            : GetWorkspaceEntity.GetPrevCurWorkspace(workspaceId, mainWorkspace.portalEntities, mainWorkspace);
        WindowEntity windowEntity = CreateWindow(portalPrefab, workspaceEntity, title, "", position, size);
        PortalEntity portalEntity = windowEntity.GetComponent<PortalEntity>();

        // The link is set in both directions, and the portal is registered with the workspace that
        // holds it, so FindPortals can walk into it.
        windowEntity.windowType = WindowType.Portal;
        windowEntity.portalEntity = portalEntity;
        portalEntity.windowEntity = windowEntity;
        workspaceEntity.portalEntities.Add(portalEntity);

        // The nested workspace is placed apart from the others
        WorkspaceEntity portalWorkspace = portalEntity.workspaceEntity;
        // Detached from the portal window, so its placement is in world space and it no longer
        // moves or scales with the window.
        portalWorkspace.transform.SetParent(null, false);
        // A zero position counts as unset, and the workspace then goes one spacing past the
        // largest x among the existing ones. With the default spacing and none yet, x = 0 + 1000 =
        // 1000; the next one goes to 2000.
        portalWorkspace.transform.position = portalWorkspacePosition != default
            ? portalWorkspacePosition
            : Vector3.right * (portalWorkspaces.Select(w => w.transform.position.x).DefaultIfEmpty(0f).Max() + portalWorkspaceSpacing);
        // An empty id means a new portal, so its workspace gets a fresh GUID.
        portalWorkspace.workspaceId = portalWorkspaceId == "" ? Guid.NewGuid().ToString() : portalWorkspaceId;
        portalWorkspace.name = title + " Workspace";
        portalWorkspaces.Add(portalWorkspace);
        // Runs after the portal has joined its holder's list, so the new portal also gets its
        // previousWorkspace.
        gameManager.workspaceController.SetPreviousWorkspace();

        windowEntity.SetWindowSettings(windowEntity, portalWorkspace.workspaceId, workspaceEntity.workspaceId, appId, windowId);

        // A new portal gets its workspace on the server
        if (portalWorkspaceId == "")
        {
            StartCoroutine(SetPortalParallax(portalEntity.portalCamera));
            // The workspace is created before the portal window that refers to it is saved, and
            // each request is awaited in turn. Loaded portals skip both.
            await gameManager.persistencyManager.queueHttpController.QueueCreateWorkspace(windowEntity);
            await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity);
        }
    }

    // A new portal's camera follows the player once its Start has run
    private IEnumerator SetPortalParallax(PortalCamera portalCamera)
    {
        // Yielding null resumes on the next frame.
        yield return null;

        portalCamera.SetPortalParallax();
    }

    public void HideInitialTutorialWindow()
    {
        tutorialWindow.gameObject.SetActive(false);
    }

    // Drops the closed windows from the lists
    public void CleanUpActionWindows()
    {
        WorkspaceEntity workspaceEntity = gameManager.workspaceController.currentWorkspace;
        // Destroyed Unity objects compare equal to null, so this drops closed windows. Only the
        // current workspace is pruned.
        workspaceEntity.windowEntities.RemoveAll(window => window == null);
        foreach (WindowEntity window in workspaceEntity.windowEntities)
        {
            // The action-window list of each remaining window is pruned too, so a portfolio keeps
            // no closed children.
            window.actionWindows.RemoveAll(actionWindow => actionWindow == null);
        }
    }

    public void CleanUpPortalMapping()
    {
        // Deferred to a coroutine so that destroyed portals already read as null when checked.
        StartCoroutine(CleanUpPortals());
    }

    // Once the closed portals are destroyed, their workspaces go too
    private IEnumerator CleanUpPortals()
    {
        // Destroy takes effect at the end of the frame, so the checks wait one frame.
        yield return null;

        mainWorkspace.portalEntities.RemoveAll(portal => portal == null);
        // Iterates over a copy because portalWorkspaces is modified inside the loop.
        foreach (WorkspaceEntity portalWorkspace in portalWorkspaces.ToArray())
        {
            portalWorkspace.portalEntities.RemoveAll(portal => portal == null);
            // A workspace whose portal window is gone is removed from the list and destroyed,
            // together with its child windows and portals.
            if (portalWorkspace.portalEntity == null)
            {
                portalWorkspaces.Remove(portalWorkspace);
                Destroy(portalWorkspace.gameObject);
            }
        }
    }

    /// <summary>
    /// Instantiates the prefab under the workspace, names it, sets the start URL, places and scales
    /// it, activates it and adds it to the workspace's window list. All three entry points use it.
    /// </summary>
    private WindowEntity CreateWindow(GameObject prefab, WorkspaceEntity workspaceEntity, string title, string url, Vector3 position, Vector3 size)
    {
        GameObject window = Instantiate(prefab, workspaceEntity.transform);
        WindowEntity windowEntity = window.GetComponent<WindowEntity>();

        window.name = title;
        windowEntity.headerEntity.title.text = title;
        windowEntity.webviewController.webViewPrefab.InitialUrl = url;
        // A zero position counts as unset: the window then appears cameraOffset units in front of
        // the camera, in world space.
        window.transform.position = position != default
            ? position
            : gameManager.cameraController.transform.position + gameManager.cameraController.transform.forward * WindowEntity.cameraOffset;
        // A zero size counts as unset and leaves the scale at 1.
        window.transform.localScale = size != default ? size : Vector3.one;
        // The prefabs are stored inactive and copies inherit that state, so activation comes only
        // after title, URL and transform are set.
        window.SetActive(true);
        windowEntity.targetPosition = window.transform.position;

        workspaceEntity.windowEntities.Add(windowEntity);
        return windowEntity;
    }

    private void SetActionWindow(WindowEntity windowEntity, WindowEntity portfolio)
    {
        // Sets both sides of the link: the window knows its portfolio and the portfolio lists the
        // window.
        windowEntity.isActionWindow = true;
        windowEntity.parentPortfolio = portfolio;
        portfolio.actionWindows.Add(windowEntity);
    }
}
