// Stand-in for the appstore server: JSON-RPC 2.0 over POST / and a WebSocket, in memory, on loopback.
// Published apps come from apps.json; workspaces, window settings and started apps are kept as the calls change them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AppStore
{
    public class AppStoreServer
    {
        // The program saves windows under these names and loads them under the others.
        static readonly Dictionary<string, string> LoadedNames = new Dictionary<string, string>
        {
            ["title"] = "name",
            ["scale"] = "size",
            ["wintype"] = "window_type",
            ["portalworkspaceposition"] = "portal_workspace_position",
            ["portalworkspaceid"] = "portal_workspace_id",
        };

        readonly WebApplication app;
        readonly JsonArray publishedApps;
        readonly object gate = new object();
        readonly List<Subscriber> subscribers = new List<Subscriber>();
        List<JsonObject> workspaces = new List<JsonObject>();
        HashSet<string> startedApps = new HashSet<string>();
        long lastSubscription;

        readonly List<string> log = new List<string>();
        public string Url => app.Urls.First();

        AppStoreServer(WebApplication app, string appsFile)
        {
            this.app = app;
            publishedApps = JsonNode.Parse(File.ReadAllText(appsFile))["apps"].AsArray();
            Reset();
        }

        public static async Task<AppStoreServer> StartAsync(string url, string webSocketPath, string appsFile)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            var server = new AppStoreServer(app, appsFile);
            app.UseWebSockets();
            app.MapPost("/", server.HandleRequest);
            app.Map(webSocketPath, server.HandleWebSocket);
            await app.StartAsync();
            Console.WriteLine($"AppStore stand-in listening on {server.Url}, WebSocket at {webSocketPath}");
            return server;
        }

        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();
        public Task StopAsync() => app.StopAsync();

        // A new start: only the Main workspace (its id sorts before the program's random ones), nothing started, no subscribers.
        public void Reset()
        {
            lock (gate)
            {
                workspaces = new List<JsonObject> { NewWorkspace(Guid.Empty.ToString(), "Main") };
                startedApps = new HashSet<string>();
                subscribers.Clear();
                log.Clear();
            }
        }

        public IReadOnlyList<string> Log { get { lock (gate) return log.ToList(); } }
        public IReadOnlyList<string> StartedApps { get { lock (gate) return startedApps.ToList(); } }

        void Write(string line)
        {
            lock (gate) log.Add(line);
            Console.WriteLine(line);
        }

        async Task HandleRequest(HttpContext context)
        {
            var request = (await JsonNode.ParseAsync(context.Request.Body)).AsObject();
            var method = (string)request["method"];
            var parameters = request["params"] as JsonObject ?? new JsonObject();
            Write($"{method} {parameters.ToJsonString()}");
            var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
            try
            {
                response["result"] = new JsonObject { ["data"] = await Call(method, parameters) };
            }
            catch (MissingMethodException)
            {
                response["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" };
            }
            catch (KeyNotFoundException e)
            {
                response["result"] = new JsonObject { ["data"] = new JsonObject(), ["error"] = e.Message };
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(response.ToJsonString());
        }

        async Task<JsonNode> Call(string method, JsonObject parameters)
        {
            switch (method)
            {
                case "appstore_get_published_apps":
                    return new JsonObject { ["apps"] = publishedApps.DeepClone() };
                case "app_install":
                    await SendProgress(App(parameters));
                    return Status("installed");
                case "app_update":
                    App(parameters);
                    return Status("updated");
                case "app_start":
                    lock (gate) startedApps.Add($"{App(parameters)["id"]} {Workspace(parameters["app"]["workspaceid"])["id"]}");
                    return Status("started");
                case "app_stop_all_apps":
                    lock (gate) startedApps.Clear();
                    return Status("stopped");
                case "app_get_workspaces":
                    lock (gate) return new JsonObject { ["workspaces"] = new JsonArray(workspaces.Select(w => w.DeepClone()).ToArray()) };
                case "app_update_state":
                    lock (gate)
                    {
                        var appId = (string)App(parameters)["id"];
                        Workspace(parameters["app"]["workspaceid"])["apps"][appId] = new JsonObject { ["id"] = appId, ["settings"] = Loaded(parameters["app"]["settings"]) };
                    }
                    return Status("updated");
                case "app_update_workspace":
                    lock (gate)
                    {
                        var workspace = Workspace(parameters["workspace"]?["id"]);
                        workspace["settings"] = parameters["workspace"]["settings"]?.DeepClone();
                        workspace["windows"] = Loaded(parameters["workspace"]["windows"]);
                    }
                    return Status("updated");
                case "app_create_workspace":
                    lock (gate) workspaces.Add(NewWorkspace((string)parameters["workspace"]["id"], (string)parameters["workspace"]["name"]));
                    return Status("created");
                case "app_delete_workspace":
                    lock (gate) workspaces.Remove(Workspace(parameters["workspace"]?["id"]));
                    return Status("deleted");
                default:
                    throw new MissingMethodException(method);
            }
        }

        static JsonObject Status(string status) => new JsonObject { ["status"] = status };

        static JsonObject NewWorkspace(string id, string name) =>
            new JsonObject { ["id"] = id, ["name"] = name, ["settings"] = null, ["windows"] = null, ["apps"] = new JsonObject() };

        JsonObject App(JsonObject parameters)
        {
            var id = (string)parameters["app"]?["id"];
            return publishedApps.OfType<JsonObject>().FirstOrDefault(a => (string)a["id"] == id) ?? throw new KeyNotFoundException($"Unknown app: {id}");
        }

        JsonObject Workspace(JsonNode id) =>
            workspaces.FirstOrDefault(w => (string)w["id"] == (string)id) ?? throw new KeyNotFoundException($"Unknown workspace: {id}");

        // Window entries are kept in the loaded form, whichever form they come in, with status 0.
        static JsonArray Loaded(JsonNode entries) => entries == null ? null : new JsonArray(entries.AsArray().Select(entry =>
        {
            var props = new JsonObject();
            foreach (var (key, value) in entry["props"].AsObject())
                props[LoadedNames.GetValueOrDefault(key, key)] = key == "windows" ? Loaded(value) : value?.DeepClone();
            props["status"] ??= 0;
            return (JsonNode)new JsonObject { ["id"] = entry["id"]?.DeepClone(), ["props"] = props };
        }).ToArray());

        // WebSocket: subscribe registers the sender; broadcast relays its params to every other subscriber.

        class Subscriber
        {
            public WebSocket Socket;
            public long Id;
            public readonly SemaphoreSlim SendGate = new SemaphoreSlim(1);
        }

        async Task HandleWebSocket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            Subscriber self = null;
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }

                    var message = JsonNode.Parse(text.ToString());
                    var method = (string)message["method"];
                    Write($"ws {method} {message["params"]?.ToJsonString()}");
                    if (method == "subscribe" && self == null)
                    {
                        self = new Subscriber { Socket = socket, Id = Interlocked.Increment(ref lastSubscription) };
                        lock (gate) subscribers.Add(self);
                    }
                    else if (method == "broadcast")
                    {
                        await Notify("broadcast", () => message["params"]?.DeepClone(), self);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
            }
            finally
            {
                lock (gate) subscribers.Remove(self);
            }
        }

        // While an app installs: InProgress percentages, then Completed.
        async Task SendProgress(JsonObject app)
        {
            var total = (long)app["size"];
            foreach (var percentage in new[] { 0, 25, 50, 75, 100 })
            {
                await Notify("download_progress", () => Progress(app, total, percentage, "InProgress"));
                await Task.Delay(100);
            }
            await Notify("download_progress", () => Progress(app, total, 100, "Completed"));
        }

        static JsonObject Progress(JsonObject app, long total, int percentage, string status) => new JsonObject
        {
            ["app_id"] = (string)app["id"],
            ["app_name"] = (string)app["name"],
            ["downloaded"] = total * percentage / 100,
            ["total_size"] = total,
            ["percentage"] = percentage,
            ["container_version"] = "v." + (string)app["version"],
            ["status"] = status,
        };

        async Task Notify(string method, Func<JsonNode> result, Subscriber except = null)
        {
            List<Subscriber> targets;
            lock (gate) targets = subscribers.Where(s => s != except).ToList();
            foreach (var subscriber in targets)
            {
                var message = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = method,
                    ["params"] = new JsonObject { ["subscription"] = subscriber.Id, ["result"] = result() },
                };
                await subscriber.SendGate.WaitAsync();
                try
                {
                    await subscriber.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
                {
                }
                finally
                {
                    subscriber.SendGate.Release();
                }
            }
        }
    }
}
