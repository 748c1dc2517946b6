/*
 * Tests the Portfolio app's link to its web page and the WebSocket client behind it. Broadcast
 * stands in for the page: it opens its own WebSocket to the server and sends a JSON-RPC broadcast,
 * which the program is expected to receive as relayed by the server. Action builds that payload,
 * and its action field decides what happens to the selected Portfolio window. The tests cover
 * download progress on the splash screen, the init action, opening and closing action windows
 * along with their saved state, and the client's retry and disconnect behaviour.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using AppStore;
using UnityEngine;
using Xunit;

public class PortfolioTests : SceneTest
{
    public PortfolioTests(AppStoreFixture fixture) : base(fixture) { }

    // The Portfolio web page: its actions reach the program as broadcasts relayed by the server
    private void Broadcast(object result)
    {
        // Uses a fresh socket per call, closed normally after one message. The blocking Waits keep
        // the helper synchronous like the rest of the scene test.
        using var page = new ClientWebSocket();
        // Turns the server's http URL into the ws form on the /ws path.
        page.ConnectAsync(new Uri(server.Url.Replace("http://", "ws://") + "/ws"), default).Wait();
        // @params escapes the C# keyword, so the serialized property is named params.
        page.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", method = "broadcast", id = "page", @params = result }), WebSocketMessageType.Text, true, default).Wait();
        page.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default).Wait();
    }

    /// <summary>
    /// Every action carries the same socket id, position, coordinates and sizes. Only the title
    /// varies, and it also gives the URL's lowercased last segment and the property id prefixed
    /// with prop-.
    /// </summary>
    private static object Action(string action, string title = "", bool active = true) => new
    {
        action, title, active, id = "socket-1", position = "right", coordinates = new[] { 2f, 1f }, size = new[] { 1f, 1f, 1f },
        content_resolution = new[] { 1280, 720 }, type = "project", url = "http://localhost:4004/" + title.ToLower(), property_id = "prop-" + title,
    };

    // A Portfolio window opened from the homebar and selected: the page's actions act on it
    private WindowEntity SelectedPortfolio()
    {
        Start();
        Input("click Apps/Portfolio");
        var portfolio = gameManager.workspaceController.currentWorkspace.windowEntities.Last();
        // Pressing and releasing at the header's screen point selects the window, and the test
        // asserts it became the active window.
        Input("mouse 960 680", "press", "release");
        Assert.Same(portfolio, gameManager.activeWindow);
        return portfolio;
    }

    /// <summary>
    /// Finds this window's entry by guid among the Portfolio app's saved settings; Single throws if
    /// the entry is absent or duplicated. The is var pattern binds props inline, and an entry
    /// without a windows key yields an empty array.
    /// </summary>
    private JsonElement[] SavedActionWindows(WindowEntity portfolio) =>
        MainWorkspaceOnServer().GetProperty("apps").GetProperty(PortfolioId).GetProperty("settings").EnumerateArray()
            .Single(w => w.GetProperty("id").GetString() == portfolio.windowSettings.guid).GetProperty("props")
            is var props && props.TryGetProperty("windows", out var windows) ? windows.EnumerateArray().ToArray() : new JsonElement[0];

    [Fact]
    public void DownloadProgressUpdatesTheSplashScreenAndCompletedWithoutProgressResetsIt()
    {
        // Loads the scene without calling Start, so the splash screen is driven only by the
        // download_progress notifications handed to the client below.
        UnityStandIn.Player.LoadScene(MainScene.Build);
        gameManager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        var splash = gameManager.splashScreenController;
        // Builds a download_progress notification for the app named portfolio. The version is
        // spliced in raw, so the default carries its own quotes, and "null" gives a JSON null.
        JsonRpcWebsocketResponse Progress(string status, int percentage, string version = "\"v.2.1.0\"") => JsonSerializer.Deserialize<JsonRpcWebsocketResponse>(
            $"{{\"jsonrpc\":\"2.0\",\"method\":\"download_progress\",\"params\":{{\"subscription\":1,\"result\":{{\"app_name\":\"portfolio\",\"percentage\":{percentage},\"container_version\":{version},\"status\":\"{status}\"}}}}}}");

        gameManager.initHttp._webSocketClient.HandleDownloadProgress(Progress("InProgress", 20, "null"));
        UnityStandIn.Player.Play(0.1f);
        // With a null version, the version text stays empty and the percentage shows two decimals:
        // 20 becomes 20.00%.
        Assert.Equal(("", "20.00%"), (splash.versionText.text, splash.percentageText.text));

        gameManager.initHttp._webSocketClient.HandleDownloadProgress(Progress("InProgress", 40));
        UnityStandIn.Player.Play(0.1f);
        // A container version of v.2.1.0 is shown as Version 2.1.0, and the slider takes the raw
        // percentage, 40.
        Assert.Equal(("Ready Portfolio", "Version 2.1.0", "40.00%", 40f), (splash.loadingText.text, splash.versionText.text, splash.percentageText.text, splash.progressBar.slider.value));

        gameManager.initHttp._webSocketClient.HandleDownloadProgress(Progress("Completed", 100));
        UnityStandIn.Player.Play(0.1f);
        Assert.Equal("Version 2.1.0", splash.versionText.text);
        // The first Completed at 100 keeps the version shown. A second Completed, with no progress
        // in between, clears all three texts.
        gameManager.initHttp._webSocketClient.HandleDownloadProgress(Progress("Completed", 100));
        UnityStandIn.Player.Play(0.1f);
        Assert.Equal(("", "", ""), (splash.loadingText.text, splash.versionText.text, splash.percentageText.text));
    }

    [Fact]
    public void InitBroadcastSetsTheWebsocketIdOfThePortfolio()
    {
        Start();
        var portfolio = gameManager.activeWindow;

        Broadcast(Action("init"));
        // The init broadcast reaches the window that Start leaves active and sets its websocketId
        // to the id in the payload.
        PlayUntil(() => portfolio.websocketId == "socket-1", "the INIT action did not arrive");
    }

    [Fact]
    public void ActiveActionsOpenOneWindowByTitleAndInactiveOnesCloseIt()
    {
        var portfolio = SelectedPortfolio();
        // The pointer's world point on the window's plane is taken first, because the new window
        // is expected there plus the payload's coordinates (2, 1).
        var pointer = WindowHelper.GetMouseWorldOnPlane(portfolio.transform.position.z, gameManager.cameraController.mainCamera);

        Broadcast(Action("open", "Alpha"));
        PlayUntil(() => portfolio.actionWindows.Count == 1 && SavedActionWindows(portfolio).Length == 1, "the action window was not opened and saved");
        var alpha = portfolio.actionWindows[0];
        Assert.True(alpha.isActionWindow);
        Assert.Same(portfolio, alpha.parentPortfolio);
        // For title Alpha the window gets property id prop-Alpha, the payload's 1280x720 content
        // resolution, and a URL ending in alpha.
        Assert.Equal((pointer + new Vector3(2f, 1f, 0f), "Alpha", "prop-Alpha"), (alpha.transform.position, alpha.windowSettings.title, alpha.windowSettings.propertyId));
        Assert.Equal(new[] { 1280, 720 }, alpha.windowSettings.contentResolution);
        Assert.Equal("http://localhost:4004/alpha", alpha.webviewController.webViewPrefab.WebView.Url);
        Assert.Equal("Alpha", SavedActionWindows(portfolio)[0].GetProperty("props").GetProperty("name").GetString());

        // Repeating an active open with the same title must leave a single window after a second
        // of play.
        Broadcast(Action("open", "Alpha"));
        UnityStandIn.Player.Play(1f);
        Assert.Single(portfolio.actionWindows);

        // The same title with active false closes that window, and the destroyed component then
        // compares equal to null.
        Broadcast(Action("open", "Alpha", active: false));
        PlayUntil(() => alpha == null && portfolio.actionWindows.Count == 0, "the action window was not closed");
    }

    [Fact]
    public void SearchClosesTheActionWindowsAndCloseDeletesThePortfolio()
    {
        var portfolio = SelectedPortfolio();
        Broadcast(Action("open", "Alpha"));
        Broadcast(Action("open", "Beta " + new string('b', 1024))); // longer than the client's receive buffer
        PlayUntil(() => portfolio.actionWindows.Count == 2, "the action windows were not opened");

        // search closes every action window, and the saved props must lose their windows too.
        Broadcast(Action("search"));
        PlayUntil(() => portfolio.actionWindows.Count == 0 && SavedActionWindows(portfolio).Length == 0, "search did not close and save");

        // close destroys the Portfolio window itself and empties the app's saved settings.
        Broadcast(Action("close"));
        PlayUntil(() => portfolio == null, "the portfolio was not closed");
        PlayUntil(() => MainWorkspaceOnServer().GetProperty("apps").GetProperty(PortfolioId).GetProperty("settings").GetArrayLength() == 0, "the portfolio was not saved as deleted");
    }

    [Fact]
    public async Task WebSocketClientRetriesUntilTheServerIsUpAndStopsOnDisconnect()
    {
        // A listener on port 0 is handed a free port, which is released at once, so the client
        // first meets a port with nothing listening.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var client = new GameObject("WebSocket").AddComponent<WebSocketClient>();

        var connecting = client.ConnectAsync($"ws://127.0.0.1:{port}/ws");
        await Task.Delay(500);
        // After 500 ms with no server, ConnectAsync must still be pending rather than failed.
        Assert.False(connecting.IsCompleted);
        // The server is started late on that same port, using the apps.json beside the test
        // binaries.
        var late = await AppStoreServer.StartAsync($"http://127.0.0.1:{port}", "/ws", System.IO.Path.Combine(AppContext.BaseDirectory, "apps.json"));
        try
        {
            await connecting.WaitAsync(TimeSpan.FromSeconds(10));
            await client.SendMessageAsync("{\"jsonrpc\":\"2.0\",\"method\":\"subscribe\",\"params\":{}}");
            await Task.Delay(300);
            // Disconnect is called first and auto-reconnect is then turned off, so the later
            // broadcast must not reach this server. The log thus holds only the first subscribe.
            client.Disconnect();
            await Task.Delay(500);
            client.SetAutoReconnect(false);
            await client.SendMessageAsync("{\"jsonrpc\":\"2.0\",\"method\":\"broadcast\",\"params\":{}}");
            await Task.Delay(300);
            Assert.Equal(new[] { "ws subscribe {}" }, late.Log);

            // Disconnect ends a retry loop, and a later connect goes through
            client.SetAutoReconnect(true);
            // Port 1 is expected to refuse, so this ConnectAsync keeps retrying until Disconnect
            // ends it. The WaitAsync gives it at most 10 seconds.
            var unreachable = client.ConnectAsync("ws://127.0.0.1:1/ws");
            await Task.Delay(300);
            client.Disconnect();
            await unreachable.WaitAsync(TimeSpan.FromSeconds(10));
            await client.ConnectAsync($"ws://127.0.0.1:{port}/ws").WaitAsync(TimeSpan.FromSeconds(10));
            await client.SendMessageAsync("{\"jsonrpc\":\"2.0\",\"method\":\"subscribe\",\"params\":{}}");
            client.SetAutoReconnect(false);
            client.Disconnect();
            await Task.Delay(300);
            // The second subscribe came through the later connection, so ending the retry loop did
            // not block a new connect.
            Assert.Equal(new[] { "ws subscribe {}", "ws subscribe {}" }, late.Log);
        }
        finally
        {
            await late.StopAsync();
        }
    }
}
