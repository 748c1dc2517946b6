/*
 * Defines the shapes of JSON-RPC websocket notifications, read with System.Text.Json by mapping
 * snake_case keys to properties, plus a component that tells the web side which action windows are
 * active. For each action window in the current workspace whose parent portfolio's webview is
 * initialized, it builds a JSON-RPC 2.0 "broadcast" request and sends it over the game manager's
 * websocket client, one window after another.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Net.WebSockets;
using UnityEngine;

/// <summary>
/// Top-level notification envelope; the payload sits under "params", with the subscription number
/// beside the result.
/// </summary>
public class JsonRpcWebsocketResponse {
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; }
    [JsonPropertyName("method")]
    public string Method { get; set; }
    [JsonPropertyName("params")]
    public JsonRpcWebsocketParams Params { get; set; }
}

public class JsonRpcWebsocketParams {
    [JsonPropertyName("subscription")]
    public long Subscription { get; set; }
    [JsonPropertyName("result")]
    public AppResult Result { get; set; }
}

/// <summary>
/// One flat result type that holds both the download-progress fields and the window fields; keys
/// missing from a message leave their property at its default.
/// </summary>
public class AppResult {
    [JsonPropertyName("app_id")]
    public string AppId { get; set; }

    [JsonPropertyName("app_name")]
    public string AppName { get; set; }

    /// <summary>
    /// Nullable, so an absent "downloaded" key reads as null rather than 0, unlike Percentage,
    /// which falls back to 0.
    /// </summary>
    [JsonPropertyName("downloaded")]
    public long? Downloaded { get; set; }

    [JsonPropertyName("percentage")]
    public float Percentage { get; set; }

    [JsonPropertyName("container_version")]
    public string ContainerVersion { get; set; }

    [JsonPropertyName("total_size")]
    public long? TotalSize { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("action")]
    public string Action { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("position")]
    public string Position { get; set; }

    [JsonPropertyName("coordinates")]
    public float[] Coordinates { get; set; }

    [JsonPropertyName("size")]
    public float[] Size { get; set; }

    [JsonPropertyName("content_resolution")]
    public int[] ContentResolution { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("property_id")]
    public string PropertyId { get; set; }
}

public class WebviewUtility : MonoBehaviour
{
    private GameManager gameManager;

    /// <summary>
    /// GetComponent requires the GameManager to be on this same GameObject, because gameManager is
    /// used without a null check.
    /// </summary>
    private void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }

    public async Task SetPortfolioActionWindowButton()
    {
        foreach (WindowEntity window in gameManager.workspaceController.currentWorkspace.windowEntities) {
            if (window.isActionWindow) {
                // Because of the break, this waits at most one 250 ms delay rather than polling;
                // the check below then skips the window if its portfolio is still not initialized.
                while (!window.parentPortfolio.isWebviewInitialized) {
                    await Task.Delay(250);
                    break;
                }
                if (window.parentPortfolio.isWebviewInitialized) {
                    // The component key is the lowercased window title with spaces turned to
                    // underscores, e.g. "Trade History" becomes "trade_history".
                    string component = window.windowSettings.title.Replace(" ", "_").ToLower();

                    UpdatePortfolioState jsonRpcRequest = new UpdatePortfolioState {
                        jsonrpc = "2.0",
                        method = "broadcast",
                        id = Guid.NewGuid().ToString(),
                        @params = new Params {
                            component = component,
                            id = window.windowSettings.propertyId,
                            active = true
                        }
                    };
                    
                    Debug.Log("Sending portfolio action window button: " + JsonSerializer.Serialize(jsonRpcRequest));
                    // Each send is awaited before the next window is handled, so messages go out
                    // in the order of windowEntities.
                    await window.gameManager.initHttp._webSocketClient.SendMessageAsync(JsonSerializer.Serialize(jsonRpcRequest));
                }
            }
        }
    }
}
