/*
 * Tests the Portal window. The homebar button opens one whose nested workspace is created on the
 * server and saved in the portal's settings. Scrolling moves the camera into and out of that
 * workspace, and closing the portal removes it both in the scene and on the server. OpenPortal
 * starts the scene, clicks the button and takes the newest window of the current workspace.
 * WorkspaceOnServer and SavedPortal query the server directly, so each scene change is also
 * checked in stored state.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PortalTests : SceneTest
{
    public PortalTests(AppStoreFixture fixture) : base(fixture) { }

    private WindowEntity OpenPortal()
    {
        Start();
        Input("click Homebar/Portal");
        return gameManager.workspaceController.currentWorkspace.windowEntities.Last();
    }

    /// <summary>
    /// True when any workspace in the server's full list has the given id.
    /// </summary>
    private bool WorkspaceOnServer(string id) =>
        Call("app_get_workspaces", new { workspace = new { } }).GetProperty("workspaces").EnumerateArray().Any(w => w.GetProperty("id").GetString() == id);

    /// <summary>
    /// Returns the props of the Portal app's saved entry in the main workspace. It returns null
    /// until that app exists with exactly one settings entry, so it also serves as a readiness
    /// condition for PlayUntil.
    /// </summary>
    private JsonProps SavedPortal() =>
        MainWorkspaceOnServer().GetProperty("apps").TryGetProperty(PortalId, out var app) && app.GetProperty("settings").GetArrayLength() == 1
            ? new JsonProps(app.GetProperty("settings")[0].GetProperty("props")) : null;

    [Fact]
    public void PortalButtonOpensAPortalWithANestedWorkspaceCreatedOnTheServer()
    {
        var portal = OpenPortal();
        var nested = portal.portalEntity.workspaceEntity;

        Assert.Equal(WindowType.Portal, portal.windowType);
        Assert.Contains(portal.portalEntity, gameManager.instantiateWindowController.mainWorkspace.portalEntities);
        // The nested workspace is placed 1000 units along x.
        Assert.Equal(new Vector3(1000f, 0f, 0f), nested.transform.position);
        Assert.Same(gameManager.instantiateWindowController.mainWorkspace, portal.portalEntity.previousWorkspace);
        // Creation and saving reach the server asynchronously, so the test waits for both before
        // reading the saved props.
        PlayUntil(() => WorkspaceOnServer(nested.workspaceId) && SavedPortal() != null, "the workspace was not created and the portal saved");
        Assert.Equal(("Portal", nested.workspaceId), (SavedPortal().Text("window_type"), SavedPortal().Text("portal_workspace_id")));
        Assert.Equal(new Vector3(1000f, 0f, 0f), SavedPortal().Vector("portal_workspace_position"));

        // Its camera follows the player at once, and the settings still go to Main
        Input("slide Settings/SensitivityX 90", "scroll 3");
        // The sensitivity of 90 must land in the main workspace's settings even while a portal is
        // open.
        PlayUntil(() => MainWorkspaceOnServer().GetProperty("settings")[0].GetProperty("sensitivity")[0].GetSingle() == 90f, "the settings were not saved to Main");
        UnityStandIn.Player.Play(1.5f);
        // After 1.5 seconds of play following the scroll of 3, the portal camera is expected at z
        // = -7, compared to one decimal place.
        Assert.Equal(-7f, portal.portalEntity.portalCamera.transform.position.z, 1);
    }

    [Fact]
    public void ScrollingThroughThePortalEntersItsWorkspaceAndBackOutThroughItsExit()
    {
        var portal = OpenPortal();
        var nested = portal.portalEntity.workspaceEntity;
        var camera = gameManager.cameraController;

        Input("scroll 12");
        PlayUntil(() => gameManager.workspaceController.currentWorkspace == nested, "the camera did not go into the portal");
        // Entering is judged by the current workspace switching to the nested one and the camera
        // ending within 5 units of its position.
        Assert.True(Vector3.Distance(camera.transform.position, nested.transform.position) < 5f, $"the camera is not in the nested workspace: {camera.transform.position}");

        Input("scroll -14");
        PlayUntil(() => gameManager.workspaceController.currentWorkspace == gameManager.instantiateWindowController.mainWorkspace, "the camera did not come back out");
        // Leaving puts the camera exactly at (0, 0, 10 - cameraOffset).
        Assert.Equal(new Vector3(0f, 0f, 10f - WindowEntity.cameraOffset), camera.transform.position);

        // Back in the main workspace, the portal camera follows the player's offset inside the nested workspace
        Input("scroll 2");
        UnityStandIn.Player.Play(1.5f);
        // Expected portal camera position: the nested workspace's position, plus the camera's
        // offset from the portal, minus the nested workspace's last camera position. It is checked
        // within 0.1 units.
        var expected = nested.transform.position + camera.transform.position - portal.transform.position - nested.lastCameraPosition;
        Assert.True(Vector3.Distance(expected, portal.portalEntity.portalCamera.transform.position) < 0.1f, "the portal camera does not follow the player");
        // The portal's material shows the very render texture that its camera draws into.
        Assert.Same(portal.portalEntity.portalCamera.GetComponent<Camera>().targetTexture, portal.portalEntity.portalRenderer.materials[0].mainTexture);
    }

    [Fact]
    public void ClosingAPortalDeletesItsWorkspaceEverywhere()
    {
        var portal = OpenPortal();
        var portalEntity = portal.portalEntity;
        var nested = portalEntity.workspaceEntity;
        PlayUntil(() => WorkspaceOnServer(nested.workspaceId) && SavedPortal() != null, "the portal was not saved");

        Input("click Portal/Canvas/Header/ControlWindow/Close");
        // Unity's overloaded == makes destroyed objects compare equal to null, so this waits for
        // both components to be destroyed.
        PlayUntil(() => portal == null && nested == null, "the portal and its workspace were not destroyed");
        Assert.DoesNotContain(portalEntity, gameManager.instantiateWindowController.mainWorkspace.portalEntities);
        // Deletion on the server is checked separately: the workspace is gone, and the Portal app
        // keeps an empty settings array.
        PlayUntil(() => !WorkspaceOnServer(nested.workspaceId) && MainWorkspaceOnServer().GetProperty("apps").GetProperty(PortalId).GetProperty("settings").GetArrayLength() == 0,
            "the server still has the portal");
    }
}
