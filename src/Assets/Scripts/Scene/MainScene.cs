/*
 * Builds the main scene in code at start-up. It registers layer names and a gradient skybox, then
 * creates the player camera, the manager object with its controllers, the networking and
 * persistency objects, the splash screen, the home bar, and the main workspace with its two
 * initial windows. Window and portal prefabs are built the same way and deactivated so
 * InstantiateWindowController can copy them. Components find each other through the tags and
 * references set here, so Build runs before play. Child creates named children, Text and Slider
 * wrap repeated setup, and UnityEventTools wires persistent listeners.
 */
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Vuplex.WebView;

// The main scene, written in code as the Unity scene holds it: its objects and components, the fields the
// inspector sets, the events it wires, and the window and portal prefabs (inactive objects).
public static class MainScene
{
    public static void Build()
    {
        // Layer names must be registered before the window builders call NameToLayer for the
        // header, web view and control colliders.
        LayerMask.layerNames[6] = "Header";
        LayerMask.layerNames[7] = "Webview";
        LayerMask.layerNames[8] = "ControlWindow";
        // The theme swatches read these skybox colours back, so they must be set before
        // BuildHomebar runs.
        RenderSettings.skybox = new Material(Shader.Find("Skybox/Gradient"));
        RenderSettings.skybox.SetColor("_GroundColor", new Color(0.37f, 0.35f, 0.34f));
        RenderSettings.skybox.SetColor("_HorizonColor", new Color(0.84f, 0.87f, 0.91f));
        RenderSettings.skybox.SetColor("_SkyColor", new Color(0.45f, 0.6f, 0.85f));

        // UI buttons, toggles and sliders receive pointer events through this EventSystem.
        new GameObject("EventSystem", typeof(EventSystem));

        // The player camera; CameraController on the same object moves it.
        GameObject player = new GameObject("Player", typeof(Camera), typeof(Rigidbody), typeof(BoxCollider), typeof(CameraController));
        player.tag = "Player";
        player.GetComponent<CameraController>().mainCamera = player.GetComponent<Camera>();

        // All manager-level controllers share one object, so their GetComponent<GameManager>()
        // calls in Awake find it.
        GameObject manager = new GameObject("GameManager", typeof(GameManager), typeof(InstantiateWindowController), typeof(WorkspaceController),
            typeof(WindowResizing), typeof(CursorController), typeof(TrackpadUtilities), typeof(TrackpadWindowRules), typeof(MouseWindowRules),
            typeof(ControlHeaderState), typeof(WebviewUtility), typeof(FrustumResolutionScaling));
        // CameraController finds the manager through this tag in its Awake.
        manager.tag = "GameManager";
        GameManager gameManager = manager.GetComponent<GameManager>();
        // Ten 32 by 32 cursor textures named Cursor0 to Cursor9; SetCursorImage(0) selects the
        // first.
        manager.GetComponent<CursorController>().cursorImages = Enumerable.Range(0, 10)
            .Select(i => new Texture2D(32, 32) { name = "Cursor" + i }).ToArray();

        // Networking object: the websocket client is handed to InitHttp and given the manager.
        GameObject http = new GameObject("InitHttp", typeof(HttpRequestNode), typeof(InitHttp), typeof(WebSocketClient), typeof(CleanupManager));
        http.GetComponent<InitHttp>()._webSocketClient = http.GetComponent<WebSocketClient>();
        http.GetComponent<WebSocketClient>().gameManager = gameManager;

        // Persistency components share one object; the home bar's theme pickers call its
        // QueueHttpController.
        GameObject persistency = new GameObject("PersistencyManager", typeof(PersistencyManager), typeof(QueueHttpController), typeof(SaveWindowController),
            typeof(LoadWindowController), typeof(LoadWorkspaceController), typeof(CreateWorkspaceController), typeof(DeleteWorkspaceController));

        BuildSplashScreen();
        BuildHomebar(gameManager, persistency.GetComponent<QueueHttpController>());

        InstantiateWindowController instantiateWindowController = manager.GetComponent<InstantiateWindowController>();
        // The main workspace is the root of the portal tree and the starting current workspace.
        WorkspaceEntity mainWorkspace = new GameObject("MainWorkspace", typeof(WorkspaceEntity)).GetComponent<WorkspaceEntity>();
        instantiateWindowController.mainWorkspace = mainWorkspace;
        manager.GetComponent<WorkspaceController>().currentWorkspace = mainWorkspace;
        // Prefabs have no parent and are deactivated right after building, so they take no part in
        // the scene and their copies start inactive until CreateWindow activates them.
        instantiateWindowController.windowPrefab = BuildWindow("Window", null).gameObject;
        instantiateWindowController.windowPrefab.SetActive(false);
        instantiateWindowController.portalPrefab = BuildPortal();
        instantiateWindowController.portalPrefab.SetActive(false);

        // The initial Portfolio window, which start-up waits on, and the tutorial window
        WindowEntity portfolio = BuildWindow("Initial Portfolio", mainWorkspace.transform, "Portfolio", new Vector3(-6f, 0f, 12f), Vector3.one * 3f);
        // isPortfolio is set directly here; the name test exists only in InstantiateApp.
        portfolio.isPortfolio = true;
        // Fixed ids are used instead of GUIDs for the two built-in windows.
        portfolio.SetWindowSettings(portfolio, id: "initialportfolio");
        // This window starts out active, so an action window created before any other selection
        // attaches to this portfolio.
        gameManager.activeWindow = portfolio;

        WindowEntity tutorial = BuildWindow("Tutorial Window", mainWorkspace.transform, "Tutorial", new Vector3(6f, 0f, 12f), Vector3.one * 2f);
        tutorial.SetWindowSettings(tutorial, id: "tutorialguid");
        // The tutorial pages sit in the window's body panel.
        BuildTutorialPanel(tutorial.bodyPanel.transform);
        // Also serves as the template for calibration windows in InstantiateApp.
        instantiateWindowController.tutorialWindow = tutorial;
        // Added by hand because these windows are built directly rather than through CreateWindow.
        mainWorkspace.windowEntities.AddRange(new[] { portfolio, tutorial });
    }

    /// <summary>
    /// Splash screen: a progress bar whose slider runs 0 to 100 and starts at 0, plus text fields
    /// for percentage, loading message, version and device.
    /// </summary>
    private static void BuildSplashScreen()
    {
        GameObject splash = new GameObject("SplashScreen", typeof(SplashScreenController));
        SplashScreenController splashScreenController = splash.GetComponent<SplashScreenController>();
        splashScreenController.progressBar = Child(splash.transform, "ProgressBar", typeof(ProgressBar)).GetComponent<ProgressBar>();
        splashScreenController.progressBar.slider = Slider(splashScreenController.progressBar.transform, "Slider", 0f);
        splashScreenController.percentageText = Text(splash.transform, "Percentage");
        splashScreenController.loadingText = Text(splash.transform, "Loading");
        splashScreenController.versionText = Text(splash.transform, "Version");
        splashScreenController.deviceText = Text(splash.transform, "Device");
    }

    /// <summary>
    /// Home bar: app and portal buttons, a sensitivity panel, theme pickers and a clock, each
    /// linked both ways wherever the controllers need it.
    /// </summary>
    private static void BuildHomebar(GameManager gameManager, QueueHttpController queueHttpController)
    {
        HomebarController homebar = new GameObject("Homebar", typeof(HomebarController)).GetComponent<HomebarController>();
        homebar.gameManager = gameManager;

        GameObject apps = Child(homebar.transform, "Apps", typeof(ContainerAppsController));
        // The Portfolio app button, placed under the apps container.
        Child(apps.transform, "Portfolio", typeof(Image), typeof(Button), typeof(ButtonAppsEntity));
        homebar.buttonPortalEntity = Child(homebar.transform, "Portal", typeof(Image), typeof(Button), typeof(ButtonPortalEntity)).GetComponent<ButtonPortalEntity>();

        SensitivityController sensitivity = Child(homebar.transform, "Settings", typeof(SensitivityController)).GetComponent<SensitivityController>();
        homebar.sensitivityController = sensitivity;
        // Two-way link between the settings panel and the home bar.
        sensitivity.homebarController = homebar;
        // Each axis gets an invert toggle, a slider and a label, all in X, Y, Z order, so the
        // three arrays share indices.
        string[] axes = { "X", "Y", "Z" };
        sensitivity.toggles = axes.Select(axis =>
        {
            Toggle toggle = Child(sensitivity.transform, "Invert" + axis, typeof(Toggle)).GetComponent<Toggle>();
            Child(toggle.transform, "Background", typeof(Image));
            // The checkmark image becomes the toggle's graphic, which is shown while the toggle is
            // on.
            toggle.graphic = Child(toggle.transform, "Checkmark", typeof(Image)).GetComponent<Image>();
            return toggle;
        }).ToArray();
        // Each slider runs to 100 and starts at 50.
        sensitivity.sensitivitySlider = axes.Select(axis => Slider(sensitivity.transform, "Sensitivity" + axis, 50f)).ToArray();
        sensitivity.sensitivitySliderText = axes.Select(axis => Text(sensitivity.transform, "Sensitivity" + axis + "Text")).ToArray();

        // Each theme button opens its colour picker; a picked colour goes to the skybox and is saved
        ThemesController themes = Child(homebar.transform, "Themes", typeof(ThemesController)).GetComponent<ThemesController>();
        homebar.themesController = themes;
        // buttons[i] and colorPicker[i] both belong to categories[i]; the names Ground, Horizon
        // and Sky also select the skybox property.
        CategoryPicker[] categories = { CategoryPicker.Ground, CategoryPicker.Horizon, CategoryPicker.Sky };
        themes.buttons = new GameObject[categories.Length];
        themes.colorPicker = new GameObject[categories.Length];
        for (int i = 0; i < categories.Length; i++)
        {
            GameObject button = Child(themes.transform, categories[i].ToString(), typeof(Image), typeof(Button), typeof(CategoryThemeController));
            CategoryThemeController categoryTheme = button.GetComponent<CategoryThemeController>();
            categoryTheme.categoryPicker = categories[i];
            categoryTheme.colorContainer = Child(button.transform, "Color", typeof(Image)).GetComponent<Image>();
            Child(categoryTheme.colorContainer.transform, "Outline").SetActive(false);
            Child(categoryTheme.colorContainer.transform, "Pressed").SetActive(false);
            // The swatch starts with the skybox colour of the same name; for example, Horizon
            // reads _HorizonColor.
            categoryTheme.colorContainer.color = RenderSettings.skybox.GetColor($"_{categories[i]}Color");

            GameObject picker = Child(themes.transform, categories[i] + "Picker", typeof(FlexibleColorPicker));
            // The picker opens on the swatch's current colour.
            picker.GetComponent<FlexibleColorPicker>().startingColor = categoryTheme.colorContainer.color;
            // Pickers start hidden; the category button's click listener below shows its picker.
            picker.SetActive(false);
            // Persistent listener that calls picker.SetActive(true).
            UnityEventTools.AddBoolPersistentListener(button.GetComponent<Button>().onClick, picker.SetActive, true);
            // Each colour change first goes to this category's SetThemeColor with the new colour,
            // and then triggers a workspace update request, in the order the listeners were added.
            UnityEventTools.AddPersistentListener(picker.GetComponent<FlexibleColorPicker>().onColorChange, categoryTheme.SetThemeColor);
            UnityEventTools.AddVoidPersistentListener(picker.GetComponent<FlexibleColorPicker>().onColorChange, queueHttpController.QueueUpdateWorkspaceRequest);
            themes.buttons[i] = button;
            themes.colorPicker[i] = picker;
        }

        GameObject clock = Child(homebar.transform, "Clock", typeof(DateTimeUpdater));
        // timeDateText is a private serialized field, so it is set through reflection.
        SetSerializedField(clock.GetComponent<DateTimeUpdater>(), "timeDateText", Text(clock.transform, "TimeDate"));
    }

    /// <summary>
    /// One window: a root with rigidbody, collider and WindowEntity, a canvas holding the header
    /// with title and control buttons and the body panel, a header collider, a web view with its
    /// own collider and blur overlay, and four border colliders. Sizes are local units, with the
    /// root collider spanning 1.6 by 1 before scaling.
    /// </summary>
    private static WindowEntity BuildWindow(string name, Transform parent, string title = "", Vector3 position = default, Vector3 scale = default)
    {
        GameObject root = new GameObject(name, typeof(Rigidbody), typeof(BoxCollider), typeof(WindowEntity));
        root.tag = "Window";
        // With a null parent the object stays at the scene root, which is how the prefabs are
        // built.
        root.transform.SetParent(parent, false);
        root.transform.localPosition = position;
        // A zero scale counts as unset and gives 1.
        root.transform.localScale = scale == default ? Vector3.one : scale;
        root.GetComponent<BoxCollider>().size = new Vector3(1.6f, 1f, 0.05f);
        WindowEntity window = root.GetComponent<WindowEntity>();

        Transform canvas = Child(root.transform, "Canvas", typeof(Canvas)).transform;
        window.canvas = canvas.GetComponent<Canvas>();
        GameObject header = Child(canvas, "Header", typeof(Image), typeof(HeaderEntity), typeof(HeaderUi));
        // The header sits at the top edge, half the root collider's height of 1 above the centre.
        header.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        window.headerEntity = header.GetComponent<HeaderEntity>();
        window.headerEntity.headerImage = header.GetComponent<Image>();
        // The title is an editable input field; CreateWindow later overwrites its text.
        window.headerEntity.title = Child(header.transform, "Title", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        window.headerEntity.title.text = title;
        header.GetComponent<HeaderUi>().headerEntity = window.headerEntity;

        // The control window's buttons, in ActionButton order
        GameObject control = Child(header.transform, "ControlWindow", typeof(ControlWindowUi), typeof(ControlWindow), typeof(BoxCollider));
        control.layer = LayerMask.NameToLayer("ControlWindow");
        // x 0.65 plus half the 0.3 width reaches 0.8, the window's half-width, so the buttons end
        // at the right edge. The -0.01 z offset keeps them off the header's plane.
        control.transform.localPosition = new Vector3(0.65f, 0f, -0.01f);
        control.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.1f, 0.05f);
        // selectedIcons[i], hoveredIcons[i] and the i-th child button all belong to the i-th
        // ActionButton value.
        string[] actions = Enum.GetNames(typeof(ActionButton));
        ControlWindowUi controlWindowUi = control.GetComponent<ControlWindowUi>();
        controlWindowUi.defaultIcon = new Sprite { name = "Default" };
        controlWindowUi.selectedIcons = actions.Select(action => new Sprite { name = action + "Selected" }).ToList();
        controlWindowUi.hoveredIcons = actions.Select(action => new Sprite { name = action + "Hovered" }).ToList();
        foreach (string action in actions)
        {
            // Every button starts on the shared default icon.
            Child(control.transform, action, typeof(Image), typeof(Button)).GetComponent<Image>().sprite = controlWindowUi.defaultIcon;
        }
        window.controlWindow = control.GetComponent<ControlWindow>();
        window.controlWindow.windowEntity = window;
        // The header reaches the control window through this reference.
        window.headerEntity.controlWindowUi = window.controlWindow;

        window.bodyPanel = Child(canvas, "Body", typeof(RectTransform));
        // The body spans 1.6 by 0.9, the same as the web view collider below.
        window.bodyPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(1.6f, 0.9f);

        // A separate collider on the Header tag and layer covers the header strip, 1.6 wide and
        // 0.1 high, at the header's height.
        GameObject headerCollider = Child(root.transform, "HeaderCollider", typeof(BoxCollider));
        headerCollider.tag = "Header";
        headerCollider.layer = LayerMask.NameToLayer("Header");
        headerCollider.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        window.headerCollider = headerCollider.GetComponent<BoxCollider>();
        window.headerCollider.size = new Vector3(1.6f, 0.1f, 0.05f);

        // The web view's collider sits under its prefab, two levels below the WebviewController
        GameObject webview = Child(root.transform, "Webview", typeof(WebviewController));
        WebviewController webviewController = webview.GetComponent<WebviewController>();
        webviewController.webViewPrefab = Child(webview.transform, "WebViewPrefab", typeof(WebViewPrefab)).GetComponent<WebViewPrefab>();
        // The collider on the Webview layer matches the body's 1.6 by 0.9.
        GameObject webviewCollider = Child(webviewController.webViewPrefab.transform, "WebviewCollider", typeof(BoxCollider));
        webviewCollider.layer = LayerMask.NameToLayer("Webview");
        webviewCollider.GetComponent<BoxCollider>().size = new Vector3(1.6f, 0.9f, 0.05f);
        webviewController.blurOverlay = Child(webview.transform, "BlurOverlay");
        // The blur overlay starts hidden.
        webviewController.blurOverlay.SetActive(false);
        // Two-way link; WebviewController sets isWebviewInitialized on this window.
        webviewController.windowEntity = window;
        window.webviewController = webviewController;

        Transform borders = Child(root.transform, "Borders").transform;
        // Top edge at y 0.55, bottom at -0.5, left and right at x ±0.825, which is the 0.8
        // half-width plus half of the 0.05 thickness.
        window.borders = new[] { ("Top", 0f, 0.55f), ("Bottom", 0f, -0.5f), ("Left", -0.825f, 0f), ("Right", 0.825f, 0f) }.Select(border =>
        {
            GameObject edge = Child(borders, border.Item1, typeof(BoxCollider));
            edge.transform.localPosition = new Vector3(border.Item2, border.Item3, 0f);
            // An edge with x offset 0 is a top or bottom edge, 1.7 wide; the others are vertical,
            // 1.1 tall.
            edge.GetComponent<BoxCollider>().size = border.Item2 == 0f ? new Vector3(1.7f, 0.05f, 0.05f) : new Vector3(0.05f, 1.1f, 0.05f);
            return edge;
        }).ToArray();
        return window;
    }

    // A window with its portal: the enter collider at the window, and the nested workspace with the exit collider
    // behind its entry point and the portal camera, which renders on the window.
    private static GameObject BuildPortal()
    {
        WindowEntity window = BuildWindow("Portal", null);
        GameObject root = window.gameObject;
        // The portal is built on a plain window and then given the portal components.
        PortalEntity portalEntity = root.AddComponent<PortalEntity>();
        root.AddComponent<PortalTextureSetup>();
        portalEntity.portalRenderer = Child(window.bodyPanel.transform, "PortalRenderer", typeof(MeshRenderer)).GetComponent<MeshRenderer>();

        // The nested workspace starts as a child here; InstantiatePortalWindow detaches it into
        // world space for each copy.
        GameObject workspace = Child(root.transform, "PortalWorkspace", typeof(WorkspaceEntity));
        portalEntity.workspaceEntity = workspace.GetComponent<WorkspaceEntity>();
        // Back-reference used by CleanUpPortals, which destroys the workspace once this reads
        // null.
        portalEntity.workspaceEntity.portalEntity = portalEntity;
        // Enter trigger at the window centre, turned -90 degrees and scaled 1.6 by 10 by 0.9; the
        // exit trigger sits 10 units back in the workspace, turned 90 degrees and scaled 20 by 10
        // by 20. The default BoxCollider size of 1 makes the scale the trigger's extent.
        portalEntity.portalEnterCollider = Teleporter(root.transform, "PortalEnter", portalEntity, workspace.transform, Vector3.zero, -90f, new Vector3(1.6f, 10f, 0.9f));
        portalEntity.portalExitCollider = Teleporter(workspace.transform, "PortalExit", portalEntity, root.transform, new Vector3(0f, 0f, -10f), 90f, new Vector3(20f, 10f, 20f));

        // The portal camera lives in the nested workspace and pairs that workspace with the portal
        // window as otherPortal.
        PortalCamera portalCamera = Child(workspace.transform, "PortalCamera", typeof(Camera), typeof(PortalCamera)).GetComponent<PortalCamera>();
        portalCamera.portal = workspace.transform;
        portalCamera.otherPortal = root.transform;
        // portalEntity is a private serialized field of PortalCamera.
        SetSerializedField(portalCamera, "portalEntity", portalEntity);
        portalEntity.portalCamera = portalCamera;
        return root;
    }

    // A trigger whose up points the way it is crossed: toward the camera at the entry, away from it at the exit
    private static GameObject Teleporter(Transform parent, string name, PortalEntity portalEntity, Transform reciever, Vector3 position, float angle, Vector3 scale)
    {
        GameObject teleporter = Child(parent, name, typeof(BoxCollider), typeof(PortalTeleporter));
        teleporter.transform.localPosition = position;
        teleporter.transform.localRotation = Quaternion.Euler(angle, 0f, 0f);
        teleporter.transform.localScale = scale;
        // As a trigger it raises events when crossed and does not block movement.
        teleporter.GetComponent<BoxCollider>().isTrigger = true;
        teleporter.GetComponent<PortalTeleporter>().portalEntity = portalEntity;
        // The transform that a crossing leads to.
        teleporter.GetComponent<PortalTeleporter>().reciever = reciever;
        return teleporter;
    }

    // Category buttons mark themselves and show their page panel; page buttons show their page.
    private static void BuildTutorialPanel(Transform body)
    {
        TutorialPanelController tutorialPanel = Child(body, "TutorialPanel", typeof(TutorialPanelController)).GetComponent<TutorialPanelController>();
        // Two status sprites shared by both panels: index 0 unselected, 1 selected.
        Sprite[] buttonStatus = { new Sprite { name = "Unselected" }, new Sprite { name = "Selected" } };
        string[] categories = { "Mouse", "Trackpad" };

        CategoryPanelController categoryPanel = Child(tutorialPanel.transform, "Categories", typeof(CategoryPanelController)).GetComponent<CategoryPanelController>();
        categoryPanel.buttonStatus = buttonStatus;
        // One category button per entry, in Mouse, Trackpad order.
        categoryPanel.categoryButtons = categories.Select(category => Child(categoryPanel.transform, category, typeof(Image), typeof(Button)).GetComponent<Button>()).ToArray();
        tutorialPanel.categoryPanelController = categoryPanel;

        // One page panel per category, in the same order, so pagePanelController[i] belongs to
        // categoryButtons[i].
        tutorialPanel.pagePanelController = categories.Select(category =>
        {
            PagePanelController pagePanel = Child(tutorialPanel.transform, category + "Pages", typeof(PagePanelController)).GetComponent<PagePanelController>();
            // Three pages per category; X, Y and Z index buttons, gifs and videos alike.
            string[] pages = { "X", "Y", "Z" };
            pagePanel.buttonStatus = buttonStatus;
            pagePanel.xyzButtons = pages.Select(page => Child(pagePanel.transform, page, typeof(Image), typeof(Button)).GetComponent<Button>()).ToArray();
            pagePanel.gif = Child(pagePanel.transform, "Gif", typeof(Image)).GetComponent<Image>();
            // Gif sprites are named category plus page, for example MouseX.
            pagePanel.gifs = pages.Select(page => new Sprite { name = category + page }).ToArray();
            pagePanel.trackpadImage = Child(pagePanel.transform, "TrackpadImage", typeof(Image)).GetComponent<Image>();
            pagePanel.trackpadRawImage = Child(pagePanel.transform, "TrackpadVideoImage", typeof(RawImage)).GetComponent<RawImage>();
            pagePanel.windowVideoPlayer = Child(pagePanel.transform, "WindowVideo", typeof(VideoPlayer)).GetComponent<VideoPlayer>();
            pagePanel.trackpadVideoPlayer = Child(pagePanel.transform, "TrackpadVideo", typeof(VideoPlayer)).GetComponent<VideoPlayer>();
            // Paths use the lower-case page name: Trackpad page Y gives Tutorial/window_y.mp4 and
            // Tutorial/trackpad_y.mp4, while Mouse pages have an empty trackpad file.
            pagePanel.videos = pages.Select(page => new PagePanelController.VideoEntry
            {
                windowVideoFile = $"Tutorial/window_{page.ToLower()}.mp4",
                trackpadVideoFile = category == "Trackpad" ? $"Tutorial/trackpad_{page.ToLower()}.mp4" : ""
            }).ToArray();
            for (int i = 0; i < pages.Length; i++)
            {
                // The index is stored as the listener's argument when it is added, so each button
                // keeps its own i.
                UnityEventTools.AddIntPersistentListener(pagePanel.xyzButtons[i].onClick, pagePanel.SetButtonStatus, i);
            }
            // Only the first category's pages start visible.
            pagePanel.gameObject.SetActive(category == categories[0]);
            return pagePanel;
        }).ToArray();

        for (int i = 0; i < categories.Length; i++)
        {
            UnityEventTools.AddIntPersistentListener(categoryPanel.categoryButtons[i].onClick, categoryPanel.SetButtonStatus, i);
            for (int j = 0; j < categories.Length; j++)
            {
                // Category button i marks itself and sets each page panel active only when j
                // equals i; for example, Trackpad (1) hides the Mouse pages (0) and shows its own
                // (1).
                UnityEventTools.AddBoolPersistentListener(categoryPanel.categoryButtons[i].onClick, tutorialPanel.pagePanelController[j].gameObject.SetActive, i == j);
            }
        }
    }

    /// <summary>
    /// Creates a named object with the given components; parenting without keeping world position
    /// puts it at its parent's origin.
    /// </summary>
    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        GameObject child = new GameObject(name, components);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static TextMeshProUGUI Text(Transform parent, string name)
    {
        return Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
    }

    private static Slider Slider(Transform parent, string name, float value)
    {
        Slider slider = Child(parent, name, typeof(Slider)).GetComponent<Slider>();
        slider.maxValue = 100f;
        // Sets the start value without firing onValueChanged; maxValue is always 100.
        slider.SetValueWithoutNotify(value);
        return slider;
    }

    // A private [SerializeField] that the inspector sets
    private static void SetSerializedField(object component, string field, object value)
    {
        // Finds a non-public instance field by name; a name with no such field makes GetField
        // return null, and SetValue then throws.
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
    }
}
