/*
 * One in-memory appstore server serves the whole AppStore collection, and the program's config is
 * rewritten to point at it under a fresh temporary HOME. SceneTest subclasses reset that shared
 * server in their constructor, load and play the main scene, drive it with typed input lines and
 * check the server's state through JSON-RPC calls and its call log. Dispose stops WebSocket
 * reconnection and unloads the scene.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AppStore;
using UnityEngine;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the appstore stand-in on a loopback port and writes the program's config for it under a temporary HOME.
public class AppStoreFixture : IAsyncLifetime
{
    public AppStoreServer Server { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free loopback port. Server.Url is read only after the
        // start, so the config gets the real address.
        Server = await AppStoreServer.StartAsync("http://127.0.0.1:0", "/ws", Path.Combine(AppContext.BaseDirectory, "apps.json"));
        var home = Directory.CreateTempSubdirectory("oa-app-home").FullName;
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Config", "config.json")));
        config["appstore_api_url"] = Server.Url + "/";
        config["websocket_server_address"] = Server.Url.Replace("http://", "ws://") + "/ws";
        Directory.CreateDirectory(Path.Combine(home, "appstore", "AppStorage"));
        File.WriteAllText(Path.Combine(home, "appstore", "AppStorage", "config.json"), config.ToJsonString());
        // HOME changes for the whole test process, so a config looked up under HOME finds the file
        // written above.
        System.Environment.SetEnvironmentVariable("HOME", home);
    }

    public Task DisposeAsync() => Server.StopAsync();
}

/// <summary>
/// By xUnit's rules, every class in this collection shares one fixture instance. It starts before
/// the collection's first test and stops after its last.
/// </summary>
[CollectionDefinition("AppStore")]
public class AppStoreCollection : ICollectionFixture<AppStoreFixture> { }

// A test on the main scene, against a fresh appstore stand-in.
[Collection("AppStore")]
public abstract class SceneTest : IDisposable
{
    protected readonly AppStoreServer server;
    protected GameManager gameManager;

    protected SceneTest(AppStoreFixture fixture)
    {
        server = fixture.Server;
        // The shared server is cleared for each test, so workspaces, started apps, subscribers and
        // log lines from earlier tests are gone.
        server.Reset();
    }

    // Loads the main scene and plays it until start-up is over.
    protected void Start()
    {
        Player.LoadScene(MainScene.Build);
        gameManager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        // Start-up counts as over once the splash screen is inactive. It gets a limit of 60
        // against the default 10 of PlayUntil below.
        Assert.True(Player.PlayUntil(() => !gameManager.splashScreenController.gameObject.activeSelf, 60f), "start-up did not end");
    }

    protected const string PortfolioId = "5d0c5a0e-3f6b-4c57-9a53-0b8f8f6c2a11";
    protected const string PortalId = "b7e9c2d4-8a1f-4e3b-9c6d-2f5a7e8b1c03";

    // A JSON-RPC call to the server, as another client would make it
    protected JsonElement Call(string method, object parameters)
    {
        using var client = new HttpClient();
        var body = JsonSerializer.Serialize(new { jsonrpc = "2.0", method, @params = parameters, id = "test" });
        // The call blocks on .Result. Reading result.data makes a JSON-RPC error reply, which has
        // no result, throw KeyNotFoundException. An unknown app or workspace instead returns an
        // empty data object.
        var response = client.PostAsync(server.Url + "/", new StringContent(body)).Result.Content.ReadAsStringAsync().Result;
        return JsonDocument.Parse(response).RootElement.GetProperty("result").GetProperty("data");
    }

    /// <summary>
    /// Index 0 is Main, because Reset puts it first and created workspaces are appended after it.
    /// </summary>
    protected JsonElement MainWorkspaceOnServer() => Call("app_get_workspaces", new { workspace = new { } }).GetProperty("workspaces")[0];

    protected void Input(params string[] lines)
    {
        foreach (var line in lines) Player.Input(line);
        // Play time grows with the number of lines: one line plays 1/30 + 0.2, about 0.233, and
        // three lines play 0.3.
        Player.Play(lines.Length / 30f + 0.2f);
    }

    protected void PlayUntil(Func<bool> condition, string what, float seconds = 10f) => Assert.True(Player.PlayUntil(condition, seconds), what);

    public void Dispose()
    {
        var webSocketClient = UnityEngine.Object.FindFirstObjectByType<WebSocketClient>();
        webSocketClient?.SetAutoReconnect(false);
        // Reconnection is switched off before the disconnect. Both calls are skipped when the
        // scene has no WebSocketClient.
        webSocketClient?.Disconnect();
        Player.Unload();
    }
}
