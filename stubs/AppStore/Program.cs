// Stand-in for the appstore server: starts on the address of the program's default config.
using System;
using System.IO;
using System.Text.Json.Nodes;
using AppStore;

var config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")));
var api = new Uri((string)config["appstore_api_url"]);
var webSocket = new Uri((string)config["websocket_server_address"]);
var server = await AppStoreServer.StartAsync($"http://{api.Host}:{api.Port}", webSocket.AbsolutePath, Path.Combine(AppContext.BaseDirectory, "apps.json"));
await server.WaitForShutdownAsync();
