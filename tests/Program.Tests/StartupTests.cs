/*
 * Tests the state that starting the scene leaves behind. For a new user, it checks the installed
 * apps, the main workspace and the default settings stored on the server. For a returning user, it
 * checks that saved windows, a portal, the tutorial placement and the settings are restored. The
 * second test writes that state with Call before Start, so the scene loads it instead of the
 * defaults.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class StartupTests : SceneTest
{
    public StartupTests(AppStoreFixture fixture) : base(fixture) { }

    [Fact]
    public void NewUserStartsWithTheAppsSetUpAndTheDefaultsSaved()
    {
        Start();

        var main = MainWorkspaceOnServer();
        // Startup ends in the Ready installation state, with the scene bound to the id of the
        // server's main workspace.
        Assert.Equal(AppInstallationStates.Ready, gameManager.initHttp.appInstallationStates);
        Assert.Equal(main.GetProperty("id").GetString(), gameManager.instantiateWindowController.mainWorkspace.workspaceId);
        // The defaults are sensitivity 50 on all three axes and a tutorial window saved under the
        // fixed id tutorialguid.
        Assert.Equal(new[] { 50f, 50f, 50f }, main.GetProperty("settings")[0].GetProperty("sensitivity").EnumerateArray().Select(v => v.GetSingle()));
        Assert.Equal("tutorialguid", main.GetProperty("windows")[0].GetProperty("id").GetString());
        // The server reports two started apps. The homebar's Portfolio button carries its id, name
        // and URL, and the portal button carries the Portal id.
        Assert.Equal(2, server.StartedApps.Count);
        var portfolioButton = Player.Find("Apps/Portfolio").GetComponent<ButtonAppsEntity>();
        Assert.Equal((PortfolioId, "Portfolio", "http://localhost:4004"), (portfolioButton.appId, portfolioButton.appName, portfolioButton.url));
        Assert.Equal(PortalId, gameManager.homebarController.buttonPortalEntity.portalId);
        Assert.Equal(PortfolioId, gameManager.initHttp.portfolioId);
    }

    [Fact]
    public void SavedWorkspaceIsRestored()
    {
        var mainId = MainWorkspaceOnServer().GetProperty("id").GetString();
        // Windows that are not portals are saved with a portal workspace position of (0, 0, 0).
        var noPortal = new float[3];
        // The Portfolio window w1 is saved with one action window, a1, nested under windows in its
        // props.
        Call("app_update_state", new { app = new { id = PortfolioId, workspaceid = mainId, settings = new[] { new { id = "w1", props = new {
            appid = PortfolioId, workspaceid = mainId, propertyid = "", title = "Portfolio", wintype = "App", position = new[] { 1f, 2f, 14f },
            portalworkspaceposition = noPortal, scale = new[] { 3f, 3f, 3f }, url = "http://localhost:4004",
            windows = new[] { new { id = "a1", props = new { appid = "", propertyid = "prop-1", title = "Project Alpha", wintype = "App", position = new[] { 5f, 2f, 14f },
                portalworkspaceposition = noPortal, scale = new[] { 1f, 1f, 1f }, url = "http://localhost:4004/project-alpha" } } } } } } } });
        // The portal p1 points to workspace nested-1, placed at x = 2000.
        Call("app_update_state", new { app = new { id = PortalId, workspaceid = mainId, settings = new[] { new { id = "p1", props = new {
            appid = PortalId, workspaceid = mainId, portalworkspaceid = "nested-1", propertyid = "", title = "Portal", wintype = "Portal",
            position = new[] { -3f, -2f, 10f }, portalworkspaceposition = new[] { 2000f, 0f, 0f }, scale = new[] { 1f, 1f, 1f }, url = "" } } } } });
        // Main's settings and tutorial window get non-default values, so restored values can be
        // told apart from the defaults.
        Call("app_update_workspace", new { workspace = new { id = mainId, name = "Main",
            settings = new[] { new { invert_xyz = new[] { true, false, true }, sensitivity = new[] { 10f, 20f, 30f }, ground = "#FF0000", horizon = "#00FF00", sky = "#0000FF" } },
            windows = new[] { new { id = "tutorialguid", props = new { appid = "", workspaceid = mainId, propertyid = "", title = "Tutorial", wintype = "App",
                position = new[] { 4f, -1f, 12f }, portalworkspaceposition = noPortal, scale = new[] { 2f, 2f, 2f }, url = "" } } } } });

        Start();

        var windows = gameManager.instantiateWindowController.mainWorkspace.windowEntities;
        var portfolio = windows.Single(w => w.windowSettings.guid == "w1");
        Assert.Equal((new Vector3(1f, 2f, 14f), Vector3.one * 3f), (portfolio.transform.position, portfolio.transform.localScale));
        Assert.Equal(("Portfolio", "http://localhost:4004"), (portfolio.headerEntity.title.text, portfolio.webviewController.webViewPrefab.WebView.Url));
        // The nested a1 entry comes back as the Portfolio's only action window, linked to it as
        // parent.
        var project = Assert.Single(portfolio.actionWindows);
        Assert.Same(portfolio, project.parentPortfolio);
        Assert.Equal((new Vector3(5f, 2f, 14f), "Project Alpha", "prop-1"), (project.transform.position, project.headerEntity.title.text, project.windowSettings.propertyId));
        Assert.Equal("http://localhost:4004/project-alpha", project.webviewController.webViewPrefab.WebView.Url);
        // Restoring an action window also broadcasts it to the page. The title Project Alpha
        // appears in the log as component project_alpha, with its property id and active set to
        // true.
        Assert.Contains(server.Log, line => line.StartsWith("ws broadcast") && line.Contains("\"component\":\"project_alpha\",\"id\":\"prop-1\",\"active\":true"));

        var portal = windows.Single(w => w.windowType == WindowType.Portal);
        Assert.Equal(new Vector3(-3f, -2f, 10f), portal.transform.position);
        // The nested workspace is rebuilt with its saved id and position.
        Assert.Equal(("nested-1", new Vector3(2000f, 0f, 0f)), (portal.portalEntity.workspaceEntity.workspaceId, portal.portalEntity.workspaceEntity.transform.position));

        var instantiate = gameManager.instantiateWindowController;
        Assert.Equal(new Vector3(4f, -1f, 12f), instantiate.loadedTutorialWindow.transform.position);
        // The saved tutorial placement goes to loadedTutorialWindow, while the default
        // tutorialWindow stays inactive.
        Assert.False(instantiate.tutorialWindow.gameObject.activeSelf);

        var sensitivity = gameManager.homebarController.sensitivityController;
        Assert.Equal(new[] { 10f, 20f, 30f }, sensitivity.sensitivitySlider.Select(s => s.value));
        Assert.Equal(new[] { true, false, true }, sensitivity.toggles.Select(t => t.isOn));
        // The ground value #FF0000 is pure red, and the sky value #0000FF shows on the third theme
        // button.
        Assert.Equal(Color.red, RenderSettings.skybox.GetColor("_GroundColor"));
        Assert.Equal(new Color(0f, 0f, 1f), gameManager.homebarController.themesController.buttons[2].GetComponent<CategoryThemeController>().colorContainer.color);

        // Saving the settings keeps one tutorial window, though two apps have windows
        Input("slide Settings/SensitivityX 70");
        PlayUntil(() => MainWorkspaceOnServer().GetProperty("settings")[0].GetProperty("sensitivity")[0].GetSingle() == 70f, "the settings were not saved");
        // After the settings are rewritten, the saved windows must hold exactly one tutorialguid
        // entry.
        Assert.Single(MainWorkspaceOnServer().GetProperty("windows").EnumerateArray(), w => w.GetProperty("id").GetString() == "tutorialguid");
    }
}
