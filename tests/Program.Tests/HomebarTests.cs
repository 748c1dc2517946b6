/*
 * Most tests start the main scene against the freshly reset server and drive the homebar or
 * tutorial with input lines such as slide, click, color, mouse, press, release and quit. They then
 * check the UI components and poll the Main workspace on the server until the saved settings
 * appear.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class HomebarTests : SceneTest
{
    public HomebarTests(AppStoreFixture fixture) : base(fixture) { }

    /// <summary>
    /// Each call fetches the workspaces again, so polling it sees new saves. The settings are kept
    /// as an array whose first entry holds sensitivity, invert_xyz and the theme colours.
    /// </summary>
    private System.Text.Json.JsonElement SavedSettings() => MainWorkspaceOnServer().GetProperty("settings")[0];

    [Fact]
    public void SensitivitySliderAndInvertToggleAreShownAndSaved()
    {
        Start();
        var sensitivity = gameManager.homebarController.sensitivityController;

        Input("slide Settings/SensitivityX 80");
        Assert.Equal("80", sensitivity.sensitivitySliderText[0].text);
        // The save reaches the server some frames later, so it is polled rather than asserted at
        // once.
        PlayUntil(() => SavedSettings().GetProperty("sensitivity")[0].GetSingle() == 80f, "the sensitivity was not saved");

        Input("click Settings/InvertY");
        Assert.True(sensitivity.toggles[1].isOn);
        Assert.True(sensitivity.toggles[1].graphic.enabled);
        // An active toggle must show its graphic and hide the Image on its first child.
        Assert.False(sensitivity.toggles[1].transform.GetChild(0).GetComponent<UnityEngine.UI.Image>().enabled);
        PlayUntil(() => SavedSettings().GetProperty("invert_xyz")[1].GetBoolean(), "the invert toggle was not saved");
        // Saving the toggle must not overwrite the sensitivity saved before it.
        Assert.Equal(80f, SavedSettings().GetProperty("sensitivity")[0].GetSingle());
    }

    [Fact]
    public void ThemeButtonOpensItsPickerWhoseColourGoesToTheSkyboxAndIsSaved()
    {
        Start();
        var themes = gameManager.homebarController.themesController;
        var ground = themes.buttons[0].GetComponent<CategoryThemeController>();
        Assert.Equal("5E5957", ColorUtility.ToHtmlStringRGB(ground.colorContainer.color));
        Assert.Equal("5E5957", ColorUtility.ToHtmlStringRGB(themes.colorPicker[0].GetComponent<FlexibleColorPicker>().startingColor));

        Input("click Themes/Ground");
        Assert.True(themes.colorPicker[0].activeSelf);
        Input("color GroundPicker #336699");
        // The hex string is parsed to a Color so the comparisons below are exact. The skybox
        // property _GroundColor belongs to CategoryPicker.Ground.
        ColorUtility.TryParseHtmlString("#336699", out var picked);
        Assert.Equal(picked, RenderSettings.skybox.GetColor("_GroundColor"));
        Assert.Equal(picked, ground.colorContainer.color);
        PlayUntil(() => SavedSettings().GetProperty("ground").GetString() == "#336699", "the colour was not saved");

        // A press and release at screen point (100, 100) must close the open picker.
        Input("mouse 100 100", "press", "release");
        Assert.False(themes.colorPicker[0].activeSelf);

        var outline = ground.colorContainer.transform.GetChild(0).gameObject;
        var pressed = ground.colorContainer.transform.GetChild(1).gameObject;
        // The pointer handlers are called directly with null event data. Enter plus down must show
        // both the outline (child 0) and the pressed image (child 1), and up plus exit must hide
        // both.
        ground.OnPointerEnter(null);
        ground.OnPointerDown(null);
        Assert.True(outline.activeSelf && pressed.activeSelf);
        ground.OnPointerUp(null);
        ground.OnPointerExit(null);
        Assert.False(outline.activeSelf || pressed.activeSelf);
    }

    [Fact]
    public void TutorialCategoryShowsItsPagePanelWhosePagesPlayTheirVideos()
    {
        Start();
        var tutorial = gameManager.instantiateWindowController.tutorialWindow.GetComponentsInChildren<TutorialPanelController>()[0];
        var mouse = tutorial.pagePanelController[0];
        var trackpad = tutorial.pagePanelController[1];

        Input("click Categories/Trackpad");
        // The sprite names run in button order, Mouse then Trackpad.
        Assert.Equal(new[] { "Unselected", "Selected" }, tutorial.categoryPanelController.categoryButtons.Select(b => b.image.sprite.name));
        Assert.True(trackpad.gameObject.activeSelf && !mouse.gameObject.activeSelf);

        Input("click TrackpadPages/Y");
        // Y is the middle of the three page buttons, so only index 1 is Selected.
        Assert.Equal(new[] { "Unselected", "Selected", "Unselected" }, trackpad.xyzButtons.Select(b => b.image.sprite.name));
        Assert.Equal("TrackpadY", trackpad.gif.sprite.name);
        Assert.True(trackpad.windowVideoPlayer.isPlaying && trackpad.trackpadVideoPlayer.isPlaying);
        Assert.EndsWith("Tutorial/trackpad_y.mp4", trackpad.trackpadVideoPlayer.url);
        Assert.True(trackpad.trackpadRawImage.gameObject.activeSelf && !trackpad.trackpadImage.gameObject.activeSelf);

        // Switching to Mouse must show its X page: the window video is set, the trackpad video is
        // not playing, and the still image replaces the raw image.
        Input("click Categories/Mouse");
        Assert.True(mouse.gameObject.activeSelf && !trackpad.gameObject.activeSelf);
        Assert.EndsWith("Tutorial/window_x.mp4", mouse.windowVideoPlayer.url);
        Assert.False(mouse.trackpadVideoPlayer.isPlaying);
        Assert.True(mouse.trackpadImage.gameObject.activeSelf && !mouse.trackpadRawImage.gameObject.activeSelf);
    }

    [Fact]
    public void ClockShowsTheTimeOverTheDate()
    {
        // Start is not called, so the clock is read without waiting for start-up.
        Player.LoadScene(MainScene.Build);
        var before = DateTime.Now.ToString("h:mmtt\nMM/dd/yyyy");
        Player.Play(0.1f);
        var shown = Player.Find("Clock/TimeDate").GetComponent<TMPro.TMP_Text>().text;
        // Both the time before and the time after playing are accepted, because the minute may
        // roll over while the scene plays.
        Assert.Contains(shown, new[] { before, DateTime.Now.ToString("h:mmtt\nMM/dd/yyyy") });
    }

    [Fact]
    public void QuitStopsTheAppsOnTheServerFirst()
    {
        Start();
        Assert.NotEmpty(server.StartedApps);

        Input("quit");
        // Quitting must wait: the program quits only after app_stop_all_apps reaches the server,
        // and that call empties its started apps.
        Assert.False(Player.HasQuit);
        PlayUntil(() => Player.HasQuit, "the application did not quit");
        Assert.Contains(server.Log, line => line.StartsWith("app_stop_all_apps"));
        Assert.Empty(server.StartedApps);
    }
}
