/*
 * Tests how a Portfolio window responds to input: opening and saving, mouse selection and
 * dragging, wheel movement after a double click, trackpad selection, control-window hover, full
 * screen, closing, renaming, camera zoom and web view resolution. OpenPortfolio opens a window
 * from the homebar and waits for its web view. SavedWindow and SavedPosition read its entry back
 * from the server by guid, so each action is checked both in the scene and in what was saved.
 * Window is the path prefix of the header controls used in click and type inputs.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class WindowTests : SceneTest
{
    // A new window stands 10 in front of the camera, at scale 3 for the Portfolio: its header is here on the screen
    private const string OnHeader = "mouse 960 680";
    private const string Window = "MainWorkspace/Portfolio/Canvas/Header/";

    public WindowTests(AppStoreFixture fixture) : base(fixture) { }

    private WindowEntity OpenPortfolio()
    {
        Start();
        Input("click Apps/Portfolio");
        var window = gameManager.workspaceController.currentWorkspace.windowEntities.Last();
        PlayUntil(() => window.isWebviewInitialized, "the web view was not initialized");
        return window;
    }

    private JsonProps SavedWindow(WindowEntity window)
    {
        // Returns null while the Portfolio app has no saved entry yet.
        if (!MainWorkspaceOnServer().GetProperty("apps").TryGetProperty(PortfolioId, out var app)) return null;
        var entry = app.GetProperty("settings").EnumerateArray().SingleOrDefault(w => w.GetProperty("id").GetString() == window.windowSettings.guid);
        // SingleOrDefault over JsonElements returns default when nothing matches, and the
        // ValueKind of default is Undefined.
        return entry.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null : new JsonProps(entry.GetProperty("props"));
    }

    // The camera and the window below the floor, where moving the window keeps its height
    private void BelowTheFloor(WindowEntity window)
    {
        // The camera is placed at y = -8 and the window 10 ahead of it at the same height; both
        // transform and target are set.
        gameManager.cameraController.transform.position = gameManager.cameraController.targetPosition = new Vector3(0f, -8f, 0f);
        window.transform.position = window.targetPosition = new Vector3(0f, -8f, 10f);
    }

    private Vector3? SavedPosition(WindowEntity window) => SavedWindow(window)?.Vector("position");

    [Fact]
    public void AppButtonOpensASavedWindowInTheCurrentWorkspace()
    {
        var window = OpenPortfolio();

        Assert.Equal(("Portfolio", PortfolioId, "http://localhost:4004"), (window.headerEntity.title.text, window.windowSettings.appId, window.webviewController.webViewPrefab.WebView.Url));
        // A new Portfolio opens at (0, 0, 10) with scale 3.
        Assert.Equal((new Vector3(0f, 0f, 10f), Vector3.one * 3f), (window.transform.position, window.transform.localScale));
        PlayUntil(() => SavedWindow(window) != null, "the window was not saved");
        Assert.Equal("Portfolio", SavedWindow(window).Text("name"));
    }

    [Fact]
    public void MouseSelectsDragsAndResetsWithEscapeSavingThePlace()
    {
        var window = OpenPortfolio();
        BelowTheFloor(window);

        Input(OnHeader, "press", "release");
        Assert.Same(window, gameManager.activeWindow);
        // Selection turns the header #EBEBEB and shows the FullScreenSelected icon. Escape later
        // brings back #F7F7F7 and Default.
        Assert.Equal("#EBEBEB", "#" + ColorUtility.ToHtmlStringRGB(window.headerEntity.headerImage.color));
        Assert.Equal("FullScreenSelected", window.controlWindow.controlWindowUi.buttons[1].image.sprite.name);
        Assert.True(window.webviewController.webViewPrefab.isActive);

        // Waiting 0.6 s keeps the next press from pairing with the earlier click as a double
        // click, as it does in the double-click test.
        Player.Play(0.6f);
        // Dragging right and slightly down the screen moves the window toward +x and lower y while
        // z stays 10. The cursor leaves its default shape only while the button is held.
        Input("press", "mouse 1000 690", "mouse 1060 700", "mouse 1120 710");
        Assert.False(gameManager.cursorController.isDefaultCursor);
        Input("release");
        Assert.True(gameManager.cursorController.isDefaultCursor);
        var moved = window.transform.position;
        Assert.True(moved.x > 1.5f && moved.y < -7f && moved.z == 10f, $"the window did not follow the pointer: {moved}");

        Input("key escape");
        // Escape deselects the window, and the saved vector must equal the dragged position
        // exactly.
        PlayUntil(() => SavedPosition(window) == moved, "the new place was not saved");
        Assert.Null(gameManager.activeWindow);
        Assert.Equal("#F7F7F7", "#" + ColorUtility.ToHtmlStringRGB(window.headerEntity.headerImage.color));
        Assert.Equal("Default", window.controlWindow.controlWindowUi.buttons[1].image.sprite.name);
    }

    [Fact]
    public void DoubleClickOnTheHeaderLetsTheWheelMoveTheWindowUntilAClickOnEmptySpace()
    {
        var window = OpenPortfolio();
        BelowTheFloor(window);

        // Two immediate press-release pairs on the header count as a double click.
        Input(OnHeader, "press", "release", "press", "release");
        Assert.True(gameManager.mouseWindowRules.isDoubleClick);
        var camera = gameManager.cameraController.transform.position;
        Input("scroll 1");
        Player.Play(1f);
        // The wheel then pushes the window forward past z = 10.5 at unchanged height, while the
        // camera stays where it was.
        Assert.True(window.transform.position.z > 10.5f && window.transform.position.y == -8f, $"the window did not move along its forward: {window.transform.position}");
        Assert.Equal(camera, gameManager.cameraController.transform.position);

        // A click where no window is ends double-click mode and clears the active window.
        Input("mouse 100 100", "press", "release");
        Assert.False(gameManager.mouseWindowRules.isDoubleClick);
        Assert.Null(gameManager.mouseWindowRules.activeWindow);
    }

    [Fact]
    public void TrackpadActivatesAndResetsWithEscape()
    {
        var window = OpenPortfolio();
        // In trackpad mode the same presses go to trackpadWindowRules, where a second press counts
        // as a double tap.
        gameManager.cameraController.inputState = InputState.Trackpad;

        Input(OnHeader, "press", "release");
        Assert.Same(window, gameManager.trackpadWindowRules.activeWindow);
        Input("press", "release");
        Assert.True(gameManager.trackpadWindowRules.isDoubleTap);

        Input("key escape");
        Assert.Null(gameManager.trackpadWindowRules.activeWindow);
        Assert.False(gameManager.trackpadWindowRules.isDoubleTap);
    }

    [Fact]
    public void HoveringTheControlWindowShowsItsHoverIcons()
    {
        var window = OpenPortfolio();

        // Screen point (1143, 680) is expected on the header's control window. Moving the pointer
        // away resets its state and the close icon.
        Input("mouse 1143 680");
        Assert.Equal(ControlWindowState.Hovered, window.controlWindow.controlWindowUi.controlWindowState);
        Assert.Equal("CloseHovered", window.controlWindow.controlWindowUi.buttons[2].image.sprite.name);
        Input("mouse 960 100");
        Assert.Equal(ControlWindowState.Default, window.controlWindow.controlWindowUi.controlWindowState);
        Assert.Equal("Default", window.controlWindow.controlWindowUi.buttons[2].image.sprite.name);
    }

    [Fact]
    public void FullScreenButtonTogglesTheFullScreenPlaceAndBack()
    {
        var window = OpenPortfolio();

        Input($"click {Window}ControlWindow/FullScreen");
        Assert.True(gameManager.controlHeaderState.isFullScreen);
        Assert.Same(window, gameManager.activeWindow);
        // In full screen the window sits at local position (0, -0.25, 9.3) with scale 1.
        Assert.Equal((new Vector3(0f, -0.25f, 9.3f), Vector3.one), (window.transform.localPosition, window.transform.localScale));

        Input($"click {Window}ControlWindow/FullScreen");
        // Leaving full screen deselects the window and restores its position and scale, which are
        // then saved.
        PlayUntil(() => gameManager.activeWindow == null, "full screen did not end");
        Assert.False(gameManager.controlHeaderState.isFullScreen);
        Assert.Equal((new Vector3(0f, 0f, 10f), Vector3.one * 3f), (window.transform.position, window.transform.localScale));
        Assert.Equal(new Vector3(0f, 0f, 10f), SavedPosition(window));

        // A window closed in full screen leaves full screen to the next one
        Input($"click {Window}ControlWindow/FullScreen", $"click {Window}ControlWindow/Close", "click Apps/Portfolio");
        var next = gameManager.workspaceController.currentWorkspace.windowEntities.Last();
        PlayUntil(() => next.isWebviewInitialized, "the web view was not initialized");
        Input($"click {Window}ControlWindow/FullScreen");
        // Scale 1 is the full-screen scale seen above.
        Assert.Equal((true, Vector3.one), (gameManager.controlHeaderState.isFullScreen, next.transform.localScale));
    }

    [Fact]
    public void CloseButtonTakesTheWindowOutAndDestroysIt()
    {
        var window = OpenPortfolio();

        Input($"click {Window}ControlWindow/Close");
        // Assert.True with == is used because Assert.Null only checks the reference and cannot see
        // Unity's destroyed state.
        Assert.True(window == null);
        // The variable still points to the destroyed object, so it can be searched for in the
        // list.
        Assert.DoesNotContain(window, gameManager.workspaceController.currentWorkspace.windowEntities);
    }

    [Fact]
    public void RenamingTheHeaderSavesTheNewTitle()
    {
        var window = OpenPortfolio();
        PlayUntil(() => SavedWindow(window) != null, "the window was not saved");

        // Typing into the header's Title field changes windowSettings.title, which is saved under
        // name.
        Input($"type {Window}Title My portfolio");
        PlayUntil(() => SavedWindow(window).Text("name") == "My portfolio", "the new title was not saved");
        Assert.Equal("My portfolio", window.windowSettings.title);
    }

    [Fact]
    public void WheelZoomsTheCameraWhichStaysAboveTheFloor()
    {
        Start();
        var camera = gameManager.cameraController;

        Input("scroll 4");
        // After a scroll of 4, the camera settles at (0, 0, 4), and the pointer's ray meets the
        // plane z = 14 at (0, 0, 14).
        PlayUntil(() => Vector3.Distance(camera.transform.position, new Vector3(0f, 0f, 4f)) < 0.01f, "the camera did not zoom");
        Assert.Equal(new Vector3(0f, 0f, 14f), WindowHelper.GetMouseWorldOnPlane(14f, camera.mainCamera));

        // A target far below the floor is clamped: after a second of play, the camera's y equals
        // floorHeight to three decimals.
        camera.targetPosition = new Vector3(2f, -50f, 4f);
        Player.Play(1f);
        Assert.Equal(camera.floorHeight, camera.transform.position.y, 3);

        camera.TeleportTo(new Vector3(0f, 0f, 20f), 0f, false);
        // TeleportTo places the camera cameraOffset short of the given point along z.
        Assert.Equal(new Vector3(0f, 0f, 20f - WindowEntity.cameraOffset), camera.transform.position);
    }

    [Fact]
    public void WebviewRenderingFollowsTheContentResolutionOrFallsBackBlurred()
    {
        var window = OpenPortfolio();
        var frustum = gameManager.frustumResolutionScaling;

        // true sets the web view to 1920x1080 with no blur overlay. false falls back to the
        // 1280x720 content resolution and shows the overlay.
        frustum.SetWebviewRendering(window, true);
        Assert.Equal((1920, 1080), (window.webviewController.webViewPrefab.WebView.Size.x, window.webviewController.webViewPrefab.WebView.Size.y));
        Assert.False(window.webviewController.blurOverlay.activeSelf);

        frustum.SetWebviewRendering(window, false);
        Assert.Equal((1280, 720), (window.webviewController.webViewPrefab.WebView.Size.x, window.webviewController.webViewPrefab.WebView.Size.y));
        Assert.True(window.webviewController.blurOverlay.activeSelf);
    }
}

// The props of a saved window entry
public class JsonProps
{
    private readonly System.Text.Json.JsonElement props;
    public JsonProps(System.Text.Json.JsonElement props) { this.props = props; }
    /// <summary>
    /// JsonElement.GetProperty throws KeyNotFoundException for an absent key, so only keys present
    /// in the saved props can be read.
    /// </summary>
    public string Text(string key) => props.GetProperty(key).GetString();
    /// <summary>
    /// Reads the first three elements of a JSON array as x, y and z; any further elements are
    /// ignored.
    /// </summary>
    public Vector3 Vector(string key) => new Vector3(props.GetProperty(key)[0].GetSingle(), props.GetProperty(key)[1].GetSingle(), props.GetProperty(key)[2].GetSingle());
}
