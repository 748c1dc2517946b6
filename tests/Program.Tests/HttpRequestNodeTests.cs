/*
 * Tests HttpRequestNode's JSON-RPC calls against the test server: a successful result, three ways
 * a call can fail, and how saved window settings are encoded on the way out and read back. xUnit
 * builds a new test instance per test, so each test gets its own node on a fresh GameObject.
 * MainWorkspace reads the workspace list through the same node, so each save is checked by a
 * second round trip.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Comm.Request.Payload.App;
using Comm.Request.Payload.Workspace;
using UnityEngine;
using Xunit;

public class HttpRequestNodeTests : SceneTest
{
    private readonly HttpRequestNode node = new GameObject("Http").AddComponent<HttpRequestNode>();

    public HttpRequestNodeTests(AppStoreFixture fixture) : base(fixture) { }

    /// <summary>
    /// Returns the first workspace that Workspace.GetWorkspaces parses from the app_get_workspaces
    /// result, which is requested with an empty GetWorkspace.
    /// </summary>
    private async Task<Workspace> MainWorkspace() =>
        Workspace.GetWorkspaces((await node.SendJsonRpcRequestAsync("app_get_workspaces", new GetWorkspacePayload { Workspace = new GetWorkspace() })).Result.Data)[0];

    [Fact]
    public async Task ResultDataComesBack()
    {
        var response = await node.SendJsonRpcRequestAsync("appstore_get_published_apps");
        Assert.Equal(2, response.Result.Data.GetProperty("apps").GetArrayLength());
    }

    [Fact]
    public async Task ErrorsEndInTheirExceptions()
    {
        // An unknown method only has to raise JsonRpcException. Installing an unknown id must
        // raise JsonRpcApplicationException carrying the server's text.
        await Assert.ThrowsAsync<JsonRpcException>(() => node.SendJsonRpcRequestAsync("app_unknown"));

        var applicationError = await Assert.ThrowsAsync<JsonRpcApplicationException>(() =>
            node.SendJsonRpcRequestAsync("app_install", new InstallAppPayload { App = new InstallApp { Id = "missing" } }));
        Assert.Equal("Unknown app: missing", applicationError.Message);

        // Port 1 on localhost is expected to refuse the connection, so the call fails in transport
        // with a plain Exception.
        node._appstoreApiUrl = "http://localhost:1/";
        var unreachable = await Assert.ThrowsAsync<Exception>(() => node.SendJsonRpcRequestAsync("appstore_get_published_apps"));
        Assert.StartsWith("HTTP request failed", unreachable.Message);

        // A one-shot TCP listener on a free port answers with a valid HTTP 200 whose 8-byte body
        // is not JSON, so the failure must come from parsing.
        var notJson = new TcpListener(IPAddress.Loopback, 0);
        notJson.Start();
        _ = Task.Run(async () =>
        {
            using var socket = await notJson.AcceptSocketAsync();
            await socket.ReceiveAsync(new byte[8192]);
            await socket.SendAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 8\r\nConnection: close\r\n\r\nnot json"));
        });
        node._appstoreApiUrl = $"http://127.0.0.1:{((IPEndPoint)notJson.LocalEndpoint).Port}/";
        // The 10-second WaitAsync keeps a hung request from stalling the test.
        await Assert.ThrowsAnyAsync<JsonException>(() => node.SendJsonRpcRequestAsync("appstore_get_published_apps").WaitAsync(TimeSpan.FromSeconds(10)));
        notJson.Stop();
    }

    [Fact]
    public async Task SavedWindowsAreSentLowercasedWithTheirTraceparentAndComeBackInTheLoadedForm()
    {
        var workspace = await MainWorkspace();
        await node.SendJsonRpcRequestAsync("app_update_state", new UpdateAppStatePayload
        {
            App = new UpdateAppState
            {
                Id = PortfolioId,
                WorkspaceId = workspace.Id,
                Settings = new object[] { new { id = "w1", props = new { appId = PortfolioId, title = "Notes", scale = new[] { 2f, 2f, 2f }, winType = "App" } } },
            }
        });

        // The server's log shows lowercased keys and a traceparent in W3C trace-context form,
        // starting with version 00.
        Assert.Contains(server.Log, line => line.StartsWith($"app_update_state {{\"app\":{{\"id\":\"{PortfolioId}\",\"workspaceid\"")
            && line.Contains("\"appid\":") && line.Contains("\"traceparent\":\"00-"));
        // Read back, the same window uses other keys: title comes back as name, scale as size and
        // winType as window_type, plus a status of 0 that was never sent.
        var props = (await MainWorkspace()).Apps[PortfolioId].Settings.Value[0].GetProperty("props");
        Assert.Equal("Notes", props.GetProperty("name").GetString());
        Assert.Equal(2f, props.GetProperty("size")[0].GetSingle());
        Assert.Equal("App", props.GetProperty("window_type").GetString());
        Assert.Equal(0, props.GetProperty("status").GetInt32());
    }
}
