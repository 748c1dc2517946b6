/*
 * Keeps one ClientWebSocket connection to a server, retrying with a doubling delay, and turns
 * incoming JSON-RPC text messages into splash-screen progress updates or window actions.
 * ConnectAsync opens the socket and starts ReceiveMessagesAsync as a background task. That loop
 * rebuilds each message from its fragments and deserializes it. Download progress is handled
 * straight from that task; other messages go to the Unity main thread through EnqueueAsync and
 * UnityMainThreadDispatcher, where HandleHttpResponse picks a branch by action and queues more
 * main-thread work that closes, searches for or creates windows and queues saves. Disconnect
 * cancels the shared token source and drops the client, which ends the receive loop.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Telemetry;
using Debug = UnityEngine.Debug;

/// <summary>
/// WebSocket client for communicating with the server
/// </summary>
public class WebSocketClient : MonoBehaviour
{
    /// <summary>
    /// Gives access to the splash screen controller, window controllers, persistency manager,
    /// camera and trackpad utilities used by the handlers below.
    /// </summary>
    public GameManager gameManager;
    private ClientWebSocket _client;
    private Uri _serverUri;
    private CancellationTokenSource _cts;
    private InitHttp initHttp;
    /// <summary>
    /// Set for the whole run of ConnectAsync's retry loop, so any other ConnectAsync call in that
    /// time returns at once.
    /// </summary>
    private bool _isConnecting;
    /// <summary>
    /// When false, a failed connect ends the retry loop, and send or receive failures do not
    /// trigger a reconnect.
    /// </summary>
    private bool _autoReconnect = true;
    /// <summary>
    /// The delay doubles before the first wait, so retries wait 2, 4, 8 and 16 seconds, then 30
    /// seconds each time after that.
    /// </summary>
    private int _baseDelay = 1000; // 1 second
    private int _maxDelay = 30000; // 30 seconds
    /// <summary>
    /// Holds the last percentage seen with status InProgress, so a Completed status can tell
    /// whether any progress came before it.
    /// </summary>
    private int lastProgressPercentage = 0;
    private Dictionary<string, object> websocketDict = new Dictionary<string, object>
    {
        { "component", "WebSocketClient" },
        { "operation.type", "handle_http_response" },
        { "service.name", "oa-app" }
    };

    private void Awake()
    {
        // Touches the dispatcher singleton during Awake, on the main thread, before any background
        // receive task calls Instance().
        UnityMainThreadDispatcher.Instance();
    }

    /// <summary>
    /// Connect to the WebSocket server
    /// </summary>
    public async Task ConnectAsync(string serverAddress)
    {
        // Returns without waiting, so a caller's await can finish while the socket is still not
        // open.
        if (_isConnecting)
        {
            Debug.Log("Connection attempt already in progress. Skipping.");
            return;
        }

        _isConnecting = true;
        // Stored so SendMessageAsync and the receive loop can reconnect to the same address later.
        _serverUri = new Uri(serverAddress);

        // A ClientWebSocket cannot connect again once it is closed or aborted, so a new one is
        // made; in states None or Connecting the existing instance is reused.
        if (_client == null || _client.State == WebSocketState.Closed || _client.State == WebSocketState.Aborted)
        {
            _client = new ClientWebSocket();
            Debug.Log("Created new WebSocket client instance.");
        }
        else if (_client.State == WebSocketState.Open)
        {
            Debug.Log("WebSocket is already connected.");
            _isConnecting = false;
            return;
        }

        // A source that Disconnect has cancelled is replaced, so a later connect is not cancelled
        // at once.
        if (_cts == null || _cts.IsCancellationRequested)
        {
            _cts = new CancellationTokenSource();
        }

        int delay = _baseDelay;
        bool isConnected = false;

        // Retry logic for connecting to the server
        while (!isConnected)
        {
            try
            {
                // Any failure here, including cancellation by Disconnect, goes to the catch below.
                await _client.ConnectAsync(_serverUri, _cts.Token);
                Debug.Log("WebSocket connected successfully.");
                isConnected = true;

                // Start listening for messages
                _ = Task.Run(async () => await ReceiveMessagesAsync());
            }
            catch (Exception ex)
            {
                // Leaving the loop here ends without a connection; the loop then ends and
                // _isConnecting is reset.
                if (!_autoReconnect || _cts.IsCancellationRequested) break;
                // Traced from 1000 ms: 2000, 4000, 8000, 16000, then 32000 capped to 30000.
                delay = Math.Min(_maxDelay, delay * 2);
                Debug.Log($"WebSocket connection failed: {ex.Message}");
                Debug.Log($"Retrying in {delay / 1000} seconds...");

                // A socket left closed or aborted by the failed attempt cannot be connected again,
                // so it is disposed and replaced before the next try.
                if (_client.State == WebSocketState.Aborted || _client.State == WebSocketState.Closed)
                {
                    _client.Dispose();
                    _client = new ClientWebSocket();
                    Debug.Log("Recreated WebSocket client after failure.");
                }

                // This wait does not take the token, so a Disconnect during it takes effect when
                // the next ConnectAsync throws and the check above breaks the loop.
                await Task.Delay(delay);
            }
        }

        _isConnecting = false;
    }

    /// <summary>
    /// Send a message to the WebSocket server
    /// </summary>
    public async Task SendMessageAsync(string message)
    {
        try
        {
            // Sends the whole string as one complete text frame (end-of-message set to true).
            if (_client != null && _client.State == WebSocketState.Open)
            {
                var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
                await _client.SendAsync(buffer, WebSocketMessageType.Text, true, _cts.Token);
            }
            else
            {
                Debug.LogError("WebSocket is not connected.");
                try
                {
                    Debug.LogWarning("WebSocketNotConnected: Attempted to send message when WebSocket is not connected");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Failed to track WebSocket not connected error: {ex.Message}");
                }

                // Reconnects and then tries once more. If the socket is still not open, for
                // example because another connect was already running and ConnectAsync returned
                // early, the message is dropped and no exception is thrown.
                if (_autoReconnect && _serverUri != null)
                {
                    Debug.Log("Attempting to reconnect before sending message...");
                    await ConnectAsync(_serverUri.ToString());
                    if (_client != null && _client.State == WebSocketState.Open)
                    {
                        var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
                        await _client.SendAsync(buffer, WebSocketMessageType.Text, true, _cts.Token);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                Debug.LogWarning($"{ex}: Error sending WebSocket message");
            }
            catch (Exception trackEx)
            {
                Debug.LogError($"Failed to track WebSocket send error: {trackEx.Message}");
            }
            // The error is logged and then passed to the caller, so callers must handle send
            // failures.
            throw; // Re-throw the original exception
        }
    }

    /// <summary>
    /// Receive messages from the WebSocket server
    /// </summary>
    private async Task ReceiveMessagesAsync()
    {
        // One 1024-byte buffer is reused for every read; longer messages come in over several
        // ReceiveAsync calls.
        var buffer = new ArraySegment<byte>(new byte[1024]);

        // The loop ends once the socket leaves Open, for example after a close frame, or when
        // Disconnect sets _client to null.
        while (_client != null && _client.State == WebSocketState.Open)
        {
            try
            {
                // A new stream for each message keeps fragments of different messages apart.
                var received = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _client.ReceiveAsync(buffer, _cts.Token);
                    // Only result.Count bytes are valid in this read; the segment covers the whole
                    // array from offset 0.
                    received.Write(buffer.Array, 0, result.Count);
                } while (!result.EndOfMessage);

                // Binary and close messages are not processed; after a close frame the state is no
                // longer Open, so the loop ends.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    string message = Encoding.UTF8.GetString(received.ToArray());
                    try
                    {
                        Debug.Log("Received message: " + message);
                        var response = JsonSerializer.Deserialize<JsonRpcWebsocketResponse>(message);

                        // Progress updates run right here on the background thread; every other
                        // method is sent to the main thread.
                        if (response.Method == "download_progress")
                        {
                            HandleDownloadProgress(response);
                        }
                        else
                        {
                            // Awaited, so the next message is not read until the main-thread
                            // handler returns. HandleHttpResponse only queues its window work, so
                            // that work may still be pending when the next message is read.
                            await EnqueueAsync(async () => await TracingUtility.TraceOperationAsync(
                                "portfolio.request.initialization",
                                async activity => await HandleHttpResponse(response, activity),
                                new Dictionary<string, object>
                                {
                                    { "component", "WebSocketClient" },
                                    { "operation.type", "handle_portfolio_response" },
                                    { "service.name", "oa-app" }
                                }));
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        // A malformed message is only logged; the loop keeps reading.
                        Debug.LogError("Deserialization error: " + jsonEx.Message);
                    }
                }
            }
            catch (WebSocketException webEx)
            {
                Debug.LogError($"WebSocket error: {webEx.Message}");
                // If the socket is closed or aborted, ConnectAsync makes a new one and starts a
                // new receive task; the break then ends this loop, so only one loop keeps reading.
                if (_autoReconnect && _serverUri != null && !_cts.IsCancellationRequested)
                {
                    await ConnectAsync(_serverUri.ToString());
                }
                break;
            }
            catch (Exception ex)
            {
                // Cancellation after Disconnect also lands here or above, but the cancelled token
                // skips the reconnect and the loop just ends.
                Debug.LogError($"Unexpected error in WebSocket receive loop: {ex.Message}");
                if (_autoReconnect && _serverUri != null && !_cts.IsCancellationRequested)
                {
                    await ConnectAsync(_serverUri.ToString());
                }
                break;
            }
        }
    }

    /// <summary>
    /// Enqueue a task to be executed on the main thread
    /// </summary>
    public Task EnqueueAsync(Func<Task> task)
    {
        // Links the dispatcher callback to an awaitable task: it completes when the queued work
        // finishes, and an exception thrown by that work is passed on to the awaiter.
        var tcs = new TaskCompletionSource<object>();
        UnityMainThreadDispatcher.Instance().Enqueue(async () =>
        {
            try
            {
                await task();
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Handle the download_progress request from the server
    /// </summary>
    public void HandleDownloadProgress(JsonRpcWebsocketResponse response)
    {
        try
        {
            // The loading text is the installation state followed by the app name as formatted by
            // UppercaseFirst.
            AppInstallationStates appInstallationStates = gameManager.splashScreenController.appInstallationStates;
            gameManager.splashScreenController.UpdateLoadingText(appInstallationStates + " " + response.Params.Result.AppName.UppercaseFirst());
            // For example "v.1.2" becomes "Version 1.2"; a null version shows an empty string.
            gameManager.splashScreenController.UpdateVersionText(response.Params.Result.ContainerVersion?.Replace("v.", "Version ") ?? "");
            gameManager.splashScreenController.UpdateProgress(response.Params.Result.Percentage);

            if (response.Params.Result.Status == "InProgress")
            {
                // The cast drops any fraction, so 42.7 is stored as 42.
                lastProgressPercentage = (int)response.Params.Result.Percentage;
            }
            else if (response.Params.Result.Status == "Completed")
            {
                // Example: InProgress at 40 then Completed leaves the splash as it is and resets
                // to 0; a Completed with no InProgress before it, or only InProgress at 0, resets
                // the splash screen.
                if (lastProgressPercentage == 0)
                {
                    gameManager.splashScreenController.ResetSplashScreen();
                }
                lastProgressPercentage = 0;
            }
        }
        catch (Exception ex)
        {
            // A missing part of the payload, such as null Params, ends up here and is only logged.
            Debug.LogError($"Error handling download progress: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle the HTTP response from the server
    /// </summary>
    public async Task HandleHttpResponse(JsonRpcWebsocketResponse response, Activity activity)
    {
        try
        {
            // A payload without Params or Result is marked invalid on the trace and nothing else
            // is done.
            if (response == null || response.Params == null || response.Params.Result == null)
            {
                activity?.SetTag("response.valid", false);
                TracingUtility.AddEvent("portfolio.response.invalid");
                Debug.LogError("Invalid response payload");
                activity?.SetStatus(ActivityStatusCode.Error, "Invalid response payload");
                return;
            }

            activity?.SetTag("handler.name", "portfolio.http_response");
            
            var title = response.Params.Result.Title;
            var action = response.Params.Result.Action;
            var id = response.Params.Result.Id;
            var active = response.Params.Result.Active;
            var position = response.Params.Result.Position;
            var coordinates = response.Params.Result.Coordinates;
            var size = response.Params.Result.Size;
            var contentResolution = response.Params.Result.ContentResolution;
            var type = response.Params.Result.Type;
            var url = response.Params.Result.Url;
            var propertyId = response.Params.Result.PropertyId;

            // A null Action throws at ToUpper, and the outer catch then handles it, so no window
            // action is queued.
            Debug.Log($"Property: {propertyId}, Action: {action.ToUpper()}, ID: {id}, Active: {active}, Position: {position}, Coordinates: {string.Join(",", coordinates ?? new float[0])}, Size: {string.Join(",", size ?? new float[0])}, Content Resolution: {string.Join(",", contentResolution ?? new int[0])}, Type: {type}, URL: {url}");

            // Add detailed attributes
            activity?.SetTag("portfolio.window.id", id);
            activity?.SetTag("portfolio.window.title", title);
            activity?.SetTag("portfolio.window.action", action);
            activity?.SetTag("portfolio.window.active", active);
            activity?.SetTag("portfolio.window.type", type);
            activity?.SetTag("portfolio.window.url", url);
            
            // Add event for response received
            TracingUtility.AddEvent("portfolio.response.received",
                new Dictionary<string, object>
                {
                    { "action", action },
                    { "window.id", id },
                    { "active", active }
                });

            // Read now and captured by the queued callbacks, which run later and keep using this
            // reference even if activeWindow changes.
            var windowEntity = gameManager.activeWindow;

            // Handle different actions
            switch (action.ToUpper())
            {
                // Each case only queues its work on the dispatcher and breaks, so this method
                // returns before any window work runs.
                case "INIT":
                    TracingUtility.AddEvent("portfolio.window.init.start");
                    UnityMainThreadDispatcher.Instance().Enqueue(async () =>
                    {
                        if (windowEntity?.controlWindow != null) 
                        {
                            // An empty websocketId takes the message id; otherwise it is
                            // overwritten with the window's stored propertyId.
                            windowEntity.websocketId = windowEntity.websocketId == "" ? id : windowEntity.windowSettings.propertyId;
                        }
                        activity.SetStatus(ActivityStatusCode.Ok);
                    });
                    TracingUtility.AddEvent("portfolio.window.init.dispatched");
                    break;
                case "CLOSE":
                    TracingUtility.AddEvent("portfolio.window.close.start");
                    UnityMainThreadDispatcher.Instance().Enqueue(async () =>
                    {
                        try
                        {
                            // The list is read before CleanUpActionWindows runs.
                            var windows = windowEntity?.actionWindows;

                            gameManager.instantiateWindowController.CleanUpActionWindows();
                            foreach (var window in windows ?? Enumerable.Empty<WindowEntity>())
                            {
                                window?.controlWindow?.CloseWindow();
                            }

                            if (windowEntity?.controlWindow != null)
                            {
                                // The save request is awaited before the window closes, so it is
                                // queued for the window while the window is still open.
                                await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity, true, true);
                                windowEntity.controlWindow.CloseWindow();
                            }

                            activity?.SetStatus(ActivityStatusCode.Ok);
                        }
                        catch (Exception ex)
                        {
                            TelemetryHelper.SetCatchExceptionTag(activity, ex, "portfolio.window.close");
                        }
                        // Outside the try, so the trackpad plugin is switched off whether or not
                        // the close succeeded.
                        StartCoroutine(gameManager.trackpadUtilities.SetTrackpadPluginRunningState(false));
                    });
                    TracingUtility.AddEvent("portfolio.window.close.dispatched");
                    break;
                case "SEARCH":
                    TracingUtility.AddEvent("portfolio.window.search.start");
                    UnityMainThreadDispatcher.Instance().Enqueue(async () =>
                    {
                        try
                        {
                            gameManager.instantiateWindowController.CleanUpActionWindows();

                            // Closes every action window. Unlike the CLOSE branch, entries are not
                            // checked for null, and a null entry throws into the catch below.
                            foreach (var window in windowEntity?.actionWindows ?? Enumerable.Empty<WindowEntity>())
                            {
                                window.controlWindow.CloseWindow();
                            }

                            // After a one-second pause, cleanup runs again, then a save is queued
                            // with the last flag false.
                            await Task.Delay(1000);

                            gameManager.instantiateWindowController.CleanUpActionWindows();
                            await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity, true, false);
                            
                            activity?.SetStatus(ActivityStatusCode.Ok);
                        }
                        catch (Exception ex)
                        {
                            TelemetryHelper.SetCatchExceptionTag(activity, ex, "portfolio.window.search");
                            Debug.LogError($"Error searching window: {ex.Message}");
                        }
                    });
                    TracingUtility.AddEvent("portfolio.window.search.dispatched");
                    break;
                default:
                    TracingUtility.AddEvent("portfolio.window.action.start");
                    UnityMainThreadDispatcher.Instance().Enqueue(async () =>
                    {
                        try
                        {
                            // Covers every action other than INIT, CLOSE and SEARCH. A null
                            // windowEntity throws here into the catch below.
                            var actionWindows = windowEntity.actionWindows;

                            // close all other instantiated windows that aren't the newly instantiated window
                            gameManager.instantiateWindowController.CleanUpActionWindows();
                            // Inactive: closes any other window that is active in the hierarchy
                            // and has the same title, never windowEntity itself.
                            if (!active)
                            {
                                TracingUtility.AddEvent("portfolio.window.action.destroy");
                                foreach (var window in actionWindows)
                                {
                                    if (window != null && window.gameObject.activeInHierarchy && window != windowEntity && title == window.windowSettings.title)
                                    {
                                        window.controlWindow.CloseWindow();
                                    }
                                }
                            }
                            else
                            {
                                // Active: a new window is made only if no action window has this
                                // title; an existing match skips creation but still reaches the
                                // save below.
                                bool windowAlreadyExists = false;
                                foreach (var window in actionWindows)
                                {
                                    if (window != null && title == window.windowSettings.title)
                                    {
                                        windowAlreadyExists = true;
                                    }
                                }

                                // If window doesn't exist, create and initialize it
                                if (!windowAlreadyExists)
                                {
                                    TracingUtility.AddEvent("portfolio.window.action.instantiate");
                                    // The new window is placed at the mouse point on the plane at
                                    // the parent's depth plus the offsets, e.g. mouse (1.0, 2.0)
                                    // and coordinates [0.5, -0.25] give (1.5, 1.75). Coordinates
                                    // needs two values and size needs three.
                                    var mouse = WindowHelper.GetMouseWorldOnPlane(windowEntity.transform.position.z, gameManager.cameraController.mainCamera);
                                    float x = (mouse.x + coordinates[0]);
                                    float y = (mouse.y + coordinates[1]);

                                    try
                                    {
                                        // Add specific attributes
                                        activity.SetTag("window.title", title);
                                        activity.SetTag("window.id", id);
                                        activity.SetTag("window.type", type);
                                        
                                        await gameManager.instantiateWindowController.InstantiateActionWindow(
                                            title,
                                            new Vector3(x, y, windowEntity.transform.position.z),
                                            url,
                                            true,
                                            new Vector3(size[0], size[1], size[2]),
                                            contentResolution,
                                            propertyId);
                                        // The parent window records the propertyId of the window
                                        // it just created.
                                        windowEntity.windowSettings.propertyId = propertyId;
                                        activity.SetStatus(ActivityStatusCode.Ok);
                                    }
                                    catch (Exception ex)
                                    {
                                        TelemetryHelper.SetCatchExceptionTag(activity, ex, "portfolio.window.instantiate");
                                        Debug.LogError($"Error instantiating window: {ex.Message}");
                                        // Passed on to the outer catch in this callback, which
                                        // skips the pause, cleanup and save below.
                                        throw;
                                    }

                                }
                            }

                            // Runs after both the active and inactive branches: a short pause,
                            // cleanup, then a save for the parent window.
                            await Task.Delay(100);
                            gameManager.instantiateWindowController.CleanUpActionWindows();
                            await gameManager.persistencyManager.queueHttpController.QueueSaveRequest(windowEntity, true, false);
                        }
                        catch (Exception ex)
                        {
                            TelemetryHelper.SetCatchExceptionTag(activity, ex, "portfolio.window.default", false);
                            Debug.LogError($"Error initializing or close window: {ex.Message}");
                        }
                    });
                    TracingUtility.AddEvent("portfolio.window.action.dispatched");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catches only errors raised before dispatch; failures inside the queued callbacks are
            // handled by their own catch blocks.
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "portfolio.http_response");
            Debug.LogError($"Error handling HTTP response: {activity} {ex.Message}");
        }
    }

    /// <summary>
    /// Disconnect from the WebSocket server
    /// </summary>
    public void Disconnect()
    {
        // Cancelling stops connect, receive and send calls that use this token; ConnectAsync
        // replaces the source on its next call.
        if (_cts != null)
        {
            _cts.Cancel();
        }

        // Disposes without a closing handshake; the null client ends the receive loop's condition.
        // A client already Closed is kept and replaced by ConnectAsync later.
        if (_client != null && _client.State != WebSocketState.Closed)
        {
            _client.Dispose();
            _client = null;
        }
    }

    /// <summary>
    /// Enable or disable auto reconnection
    /// </summary>
    public void SetAutoReconnect(bool enabled)
    {
        // A retry loop that is running checks this flag after each failure, so turning it off
        // stops the loop at its next failed attempt.
        _autoReconnect = enabled;
    }
}
