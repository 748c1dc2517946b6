/*
 * Drives application startup. After a one-second delay it connects the WebSocket client and sends
 * a JSON-RPC subscribe message. It then fetches the published apps over HTTP JSON-RPC, installs
 * and then updates container apps whose names contain "Portfolio", reloads the workspaces, and
 * starts the Portfolio and Portal apps in each workspace. Each stage runs inside a TelemetryHelper
 * wrapper that supplies an Activity, and each catch tags that activity, logs, and rethrows, so a
 * failure ends the chain and rises to the tracing operation begun in Start. The stages share state
 * through fields: jsonPublishedApps is written by install and update and read by start, and
 * workspaces is filled and sorted before start walks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Comm.Request.Payload.App;
using Comm.Request.Payload.Workspace;
using System.Diagnostics;
using Telemetry;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class InitHttp : MonoBehaviour
{
    /// <summary>
    /// Resolved in Start by tag lookup; every later stage goes through it to reach the splash
    /// screen, persistency, window, container-app and homebar controllers.
    /// </summary>
    private GameManager gameManager;

    /// <summary>
    /// Start overwrites this with the HttpRequestNode on the same GameObject, so any inspector
    /// value is replaced.
    /// </summary>
    public HttpRequestNode httpRequestNode;
    /// <summary>
    /// Never assigned in this class, so it must already be non-null when initialization reaches
    /// ConnectAsync.
    /// </summary>
    public WebSocketClient _webSocketClient;

    /// <summary>
    /// Last install state pushed to the splash screen: Ready in debug mode, then
    /// Installing/Installed, Updating/Updated, or Failed.
    /// </summary>
    public AppInstallationStates appInstallationStates;
    public List<Workspace> workspaces;

    /// <summary>
    /// Published-apps data element, assigned by both the install and update stages and later
    /// enumerated by ExecuteStartAppAsync for every workspace.
    /// </summary>
    public JsonElement jsonPublishedApps;
    /// <summary>
    /// Id of the app whose identifier equals "portfolio"; set by both the install and update loops.
    /// </summary>
    public string portfolioId;
    /// <summary>
    /// Name of the most recent Portfolio-named container app that install or update reached.
    /// </summary>
    public string currentApp;

    /// <summary>
    /// When true, Start skips all network work and the telemetry trace.
    /// </summary>
    public bool isDebugging = false;

    /// <summary>
    /// Declared async void, so an exception rethrown by the initialization chain has no awaiting
    /// caller to observe it.
    /// </summary>
    private async void Start()
    {
        // FindWithTag returns null when no object carries the tag, and the GetComponent call then
        // throws before any initialization runs.
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        httpRequestNode = GetComponent<HttpRequestNode>();
        if (isDebugging)
        {
            // The debug path returns before tracing, so no WebSocket connection or HTTP request is
            // made and the state goes straight to Ready.
            gameManager.splashScreenController.gameObject.SetActive(false); // hide splashscreen
            appInstallationStates = AppInstallationStates.Ready;
            return;
        }

        // Runs the whole startup under one named trace operation with these tags; the activity
        // handed to the lambda can be null, which is why later code uses activity?.
        await TracingUtility.TraceOperationAsync("application.initialization", async activity =>
        {
            await InitializeApplicationAsync(activity);
        }, new Dictionary<string, object>
        {
            ["component"] = "InitHttp",
            ["operation.type"] = "application_startup",
            ["service.name"] = "oa-app"
        });
    }


    private async Task InitializeApplicationAsync(Activity activity)
    {
        try
        {
            // Waits a fixed one second before any network work starts.
            await Task.Delay(1000);
            activity?.SetTag("initialization.step", "websocket_connection");
            
            TracingUtility.AddEvent("websocket.connection.start", new Dictionary<string, object>
            {
                ["step"] = "websocket_connection"
            });
            
            // The WebSocket address comes from the Configuration singleton and is recorded on the
            // activity before connecting.
            var address = Configuration.Instance.GetConfig().WebSocketServerAddress;
            activity?.SetTag("websocket.server_address", address);
            
            await _webSocketClient.ConnectAsync(address);

            // Anonymous object serialized by System.Text.Json with its member names as written;
            // @params is the C# escape for the keyword, so the JSON key is "params". The same Guid
            // id is logged in the tracing event that follows.
            var subscribeMessage = new
            {
                jsonrpc = "2.0",
                method = "subscribe",
                id = Guid.NewGuid(),
                @params = new
                {
                    message = "Initialize Subscription"
                }
            };
            
            TracingUtility.AddEvent("websocket.subscription.start", new Dictionary<string, object>
            {
                ["subscription.type"] = "Initialize Subscription",
                ["message.id"] = subscribeMessage.id.ToString()
            });

            // The subscribe message is sent but no reply is read here; the flow moves straight on
            // to the HTTP fetch.
            await _webSocketClient.SendMessageAsync(JsonSerializer.Serialize(subscribeMessage));

            activity?.SetTag("initialization.step", "published_apps_fetch");
            TracingUtility.AddEvent("published_apps_fetch.start");
            
            // Wrap this in its own try-catch
            try
            {
                // The helper invokes ExecuteGetHttpPublishedAppsAsync with its own activity. A
                // failure is tagged with this step name and rethrown, then tagged again by the
                // outer catch as "application.initialization".
                await TelemetryHelper.GetHttpPublishedApps(ExecuteGetHttpPublishedAppsAsync);
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "published_apps_fetch");
                Debug.LogError($"UI setup failed: {ex.Message}");
                throw; // Re-throw to let outer catch handle it
            }

            // Reached only when the connect, the subscribe send and every nested stage finish
            // without throwing.
            activity?.SetStatus(ActivityStatusCode.Ok);
            TracingUtility.AddEvent("application.initialization.completed");
        }
        catch (Exception ex)
        {
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "application.initialization");
            Debug.LogError($"Application initialization failed: {ex.Message}");
            throw;
        }
    }


    /// <summary>
    /// Fetches the published apps, then runs install, update and the workspace reload in that
    /// order. Every catch rethrows, so a failure in one stage skips the stages after it.
    /// </summary>
    private async Task ExecuteGetHttpPublishedAppsAsync(Activity activity)
    {
        try
        {
            TracingUtility.AddEvent("published_apps.fetch.start");
            
            JsonRpcResponse response = null;
            try
            {
                response = await httpRequestNode.SendJsonRpcRequestAsync("appstore_get_published_apps");
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "published_apps.fetch");
                Debug.LogError($"Failed to fetch published apps: {ex.Message}");
                throw;
            }
            // The response itself is not null-checked; if the request returned null, this
            // dereference throws into the outer catch.
            activity?.SetTag("response.has_data", response.Result?.Data != null);
            
            TracingUtility.AddEvent("published_apps.fetch.completed", new Dictionary<string, object>
            {
                ["response.has_data"] = response.Result?.Data != null
            });
            
            // Execute nested telemetry calls with proper exception handling
            try
            {
                // Install runs before update, and both receive the same Data element, each storing
                // it into jsonPublishedApps.
                await TelemetryHelper.InstallApp(response.Result.Data, ExecuteInstallAppAsync);
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "install_app", false);
                Debug.LogError($"Failed to install apps: {ex.Message}");
                throw;
            }

            try
            {
                await TelemetryHelper.UpdateApp(response.Result.Data, ExecuteUpdateAppAsync);
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "update_app", false);
                Debug.LogError($"Failed to update apps: {ex.Message}");
                throw;
            }

            try
            {
                TracingUtility.AddEvent("workspace.reload.start");
                // The load window controller is asked to load workspaces with apps before the
                // workspace list is fetched; passing true makes ExecuteGetAllWorkspaceAsync
                // continue on to start the apps.
                gameManager.persistencyManager.loadWindowController.LoadWorkspacesWithApps();
                await TelemetryHelper.GetAllWorkspace(ExecuteGetAllWorkspaceAsync, true);
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "workspace.reload", false);
                Debug.LogError($"Failed to reload workspace: {ex.Message}");
                throw;
            }

            activity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (Exception ex)
        {
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "published_apps.setup");
            Debug.LogError($"ExecuteGetHttpPublishedAppsAsync failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Counters: totalApps counts every array entry. containerApps counts Portfolio-named apps with
    /// container true, installedApps counts those whose status is "installed", and skippedApps
    /// counts Portfolio-named apps with container false. For example, "Portfolio" (true,
    /// installed), "Portfolio Lite" (false) and "Notes" (true) give 3, 1, 1, 1.
    /// </summary>
    private async Task ExecuteInstallAppAsync(JsonElement response, Activity activity)
    {
        // Stored before the try, so the start stage sees the data even if installation later
        // fails.
        jsonPublishedApps = response;
        
        try
        {
            Debug.Log("app_install: getting a container app...\n");
            TracingUtility.AddEvent("app.installation.start");
            
            // Without an "apps" property the loop is skipped and the stage still ends with Ok
            // status.
            if (response.TryGetProperty("apps", out JsonElement apps))
            {
                int totalApps = 0, containerApps = 0, installedApps = 0, skippedApps = 0;

                // EnumerateArray throws if "apps" is not an array; that reaches the outer catch,
                // which sets Failed and rethrows.
                foreach (var app in apps.EnumerateArray())
                {
                    try
                    {
                        totalApps++;

                        // Apps lacking app_config or its container property are counted only in
                        // totalApps.
                        if (app.TryGetProperty("app_config", out JsonElement appConfig) &&
                            appConfig.TryGetProperty("container", out JsonElement containerElement))
                        {
                            // GetProperty throws when id or name is missing, and a JSON null name
                            // makes Contains throw; both land in the per-app catch and the loop
                            // moves on.
                            string appId = app.GetProperty("id").GetString();
                            string appName = app.GetProperty("name").GetString();

                            // The match is a case-sensitive substring test, so "portfolio" in
                            // lowercase would not match.
                            if (appName.Contains("Portfolio"))
                            {
                                currentApp = appName;

                                // Portfolio-named apps must also carry an identifier; only the
                                // exact lowercase value "portfolio" sets portfolioId.
                                if (app.GetProperty("identifier").GetString() == "portfolio")
                                {
                                    portfolioId = appId;
                                }

                                // GetBoolean throws when container is not a JSON true or false;
                                // the per-app catch handles that.
                                if (containerElement.GetBoolean())
                                {
                                    containerApps++;
                                    var payload = new InstallAppPayload
                                    {
                                        App = new InstallApp
                                        {
                                            Id = appId
                                        }
                                    };
                                    
                                    var isPortfolio = app.GetProperty("identifier").GetString() == "portfolio";
                                    
                                    TelemetryHelper.SetTracingProcess($"app.install.{appName.ToLower()}.start", appId, appName, isPortfolio);
                                    Debug.Log($"{httpRequestNode._appstoreApiUrl} {appId} {appName} installing container. \n");
                                    // Installing is reported before the request. Only an
                                    // "installed" status moves it to Installed, so a failed or
                                    // non-installed result leaves it at Installing.
                                    appInstallationStates = AppInstallationStates.Installing;
                                    gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);

                                    try
                                    {
                                        var installResponse = await httpRequestNode.SendJsonRpcRequestAsync(
                                            "app_install", 
                                            payload);
                                        
                                        Debug.Log($"app_install: {JsonSerializer.Serialize(installResponse)} \n");
                                        
                                        // The property pattern only proceeds when Data is present;
                                        // a missing "status" property then throws into the per-app
                                        // catch below.
                                        if (installResponse?.Result?.Data is { } resultElement)
                                        {
                                            var status = resultElement.GetProperty("status").GetString();
                                            // Any other status is traced as failed but is not
                                            // counted, and the state is left unchanged.
                                            if (status == "installed")
                                            {
                                                installedApps++;
                                                Debug.Log("App installed successfully.");
                                                appInstallationStates = AppInstallationStates.Installed;
                                                gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);
                                                
                                                TelemetryHelper.SetTracingProcess(
                                                    $"app.install.{appName.ToLower()}.success",
                                                    appId,
                                                    appName,
                                                    isPortfolio,
                                                    ("status", status)
                                                );
                                            }
                                            else
                                            {
                                                TelemetryHelper.SetTracingProcess(
                                                    $"app.install.{appName.ToLower()}.failed",
                                                    appId,
                                                    appName,
                                                    isPortfolio,
                                                    ("status", status)
                                                );
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed request for one app is logged and tagged with
                                        // its id and name, and the loop goes on to the next app.
                                        TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.install.individual", false,
                                        ("app.id", appId), ("app.name", appName));
                                        Debug.LogError($"Failed to install app {appName} ({appId}): {ex.Message}");
                                        // Continue with next app instead of breaking the loop
                                    }
                                }
                                else
                                {
                                    skippedApps++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // totalApps has already been incremented, so the logged index is 1-based:
                        // a failure on the first entry reports index 1.
                        TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.processing", false, ("app.index", totalApps));
                        Debug.LogError($"Failed to process app at index {totalApps}: {ex.Message}");
                        // Continue with next app
                    }
                }

                Debug.Log($"Total apps: {totalApps}");
                // The summary is written only when "apps" existed, using the four counters from
                // the loop.
                TelemetryHelper.SetAppsStatusSummary(activity, "installed", totalApps, containerApps, installedApps, skippedApps);
            }

            activity?.SetStatus(ActivityStatusCode.Ok);
            TracingUtility.AddEvent("application.install_apps.completed");
        }
        catch (Exception ex)
        {
            // Reached for failures outside the per-app blocks; it reports Failed to the splash
            // screen before rethrowing.
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.installation");
            appInstallationStates = AppInstallationStates.Failed;
            gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);
            Debug.LogError($"Error app_install: {NotificationDescription.FAILED_TO_DOWNLOAD_APPS} \n {ex.Message} \n");
            throw;
        }
    }

    /// <summary>
    /// Mirrors the install stage but sends app_update. Any container-configured app that is
    /// disabled or not Portfolio-named counts as skipped, so the three-app example from install
    /// gives total 3, container 1, skipped 2.
    /// </summary>
    private async Task ExecuteUpdateAppAsync(JsonElement response, Activity activity)
    {
        try
        {
            // Assigned inside the try, unlike install, but with the same data, so the start stage
            // reads identical content either way.
            jsonPublishedApps = response;
            Debug.Log("app_update: getting a container app...\n");
            
            TracingUtility.AddEvent("app.update.start");
            
            if (response.TryGetProperty("apps", out JsonElement apps))
            {
                int totalApps = 0, containerApps = 0, updatedApps = 0, skippedApps = 0;

                foreach (var app in apps.EnumerateArray())
                {
                    try
                    {
                        totalApps++;

                        if (app.TryGetProperty("app_config", out JsonElement appConfig) &&
                            appConfig.TryGetProperty("container", out JsonElement containerElement))
                        {
                            string appId = app.GetProperty("id").GetString();
                            string appName = app.GetProperty("name").GetString();

                            // The identifier is read for every container-configured app before the
                            // name filter, so any such app without one throws and is counted only
                            // in totalApps.
                            if (app.GetProperty("identifier").GetString() == "portfolio")
                            {
                                portfolioId = appId;
                            }

                            // Skips unless container is true and the name contains "Portfolio";
                            // the continue moves on to the next array entry.
                            if (!containerElement.GetBoolean() || !appName.Contains("Portfolio"))
                            {
                                skippedApps++;
                                continue;
                            }
                            
                            containerApps++;
                            currentApp = appName;
                            var payload = new UpdateAppPayload
                            {
                                App = new UpdateApp
                                {
                                    Id = appId
                                }
                            };

                            var isPortfolio = app.GetProperty("identifier").GetString() == "portfolio";
                            
                            TelemetryHelper.SetTracingProcess($"app.update.{appName.ToLower()}.start", appId, appName, isPortfolio);
                            Debug.Log($"{appId} {appName} updating container. \n");
                            // Updating is shown before the request and becomes Updated only on an
                            // "updated" status.
                            appInstallationStates = AppInstallationStates.Updating;
                            gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);

                            try
                            {
                                var appUpdateResponse = await httpRequestNode.SendJsonRpcRequestAsync(
                                    "app_update", 
                                    payload);
                                
                                // Result and Data are read without the null checks that install
                                // uses, so a missing piece throws into the per-app catch below.
                                var result = appUpdateResponse.Result.Data;
                                var status = result.GetProperty("status").GetString();
                                
                                if (status == "updated")
                                {
                                    updatedApps++;
                                    Debug.Log("App updated successfully.");
                                    appInstallationStates = AppInstallationStates.Updated;
                                    gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);
                                    TelemetryHelper.SetTracingProcess(
                                        $"app.update.{appName.ToLower()}.success",
                                        appId,
                                        appName,
                                        isPortfolio,
                                        ("status", status)
                                    );
                                }
                                else
                                {
                                    TelemetryHelper.SetTracingProcess(
                                        $"app.update.{appName.ToLower()}.failed",
                                        appId,
                                        appName,
                                        isPortfolio,
                                        ("status", status)
                                    );
                                }
                            }
                            catch (Exception ex)
                            {
                                // As in install, one failed update is logged and the loop
                                // continues.
                                TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.update.individual", false,
                                ("app.id", appId), ("app.name", appName));
                                Debug.LogError($"Failed to update app {appName} ({appId}): {ex.Message}");
                                // Continue with next app instead of breaking the loop
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The index tag key here is "total_apps", where install uses "app.index".
                        TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.processing", false, ("total_apps", totalApps));
                        Debug.LogError($"Failed to process app at index {totalApps}: {ex.Message}");
                        // Continue with next app
                    }
                }

                // The summary, Ok status and completion event are all inside the "apps" check, so
                // without that property the stage returns with none of them set.
                TelemetryHelper.SetAppsStatusSummary(activity, "updated", totalApps, containerApps, updatedApps, skippedApps);
                activity?.SetStatus(ActivityStatusCode.Ok);
                TracingUtility.AddEvent("application.update_apps.completed");
            }
        }
        catch (Exception ex)
        {
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.update");
            appInstallationStates = AppInstallationStates.Failed;
            gameManager.splashScreenController.HandleOnAppInstallationStatesChanged(appInstallationStates);
            // Logged as a warning, unlike install's error, but the exception is still rethrown
            // after Failed is reported.
            Debug.LogWarning($"Error app_update: {NotificationDescription.FAILED_TO_DOWNLOAD_APPS} \n {ex.Message} \n");
            throw;
        }
    }

    /// <summary>
    /// With isInitHttp false this only refreshes the workspaces field; with true it also runs the
    /// start-app stage on the fresh list.
    /// </summary>
    public async Task ExecuteGetAllWorkspaceAsync(bool isInitHttp, Activity activity)
    {
        try
        {
            TracingUtility.AddEvent("workspace.fetch.start", new Dictionary<string, object>
            {
                ["init_http"] = isInitHttp
            });
            
            // The request payload wraps an empty GetWorkspace, so this code sets no filter fields.
            var apiPayload = new GetWorkspacePayload
            {
                Workspace = new GetWorkspace()
            };

            JsonRpcResponse jsonRpcResponse = null;
            try
            {
                jsonRpcResponse = await httpRequestNode.SendJsonRpcRequestAsync("app_get_workspaces", apiPayload);
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "workspace.fetch", true, ("init_http", isInitHttp));
                Debug.LogError($"Failed to fetch workspaces: {ex.Message}");
                throw;
            }
            activity?.SetTag("response.has_data", jsonRpcResponse.Result?.Data != null);

            try
            {
                workspaces = Workspace.GetWorkspaces(jsonRpcResponse.Result.Data);
                // Sorting by the parsed Guid gives the same order for the same ids regardless of
                // letter case. A non-GUID id makes Guid.Parse throw FormatException, which the
                // parsing catch tags and rethrows.
                workspaces = workspaces.OrderBy(w => Guid.Parse(w.Id)).ToList();
            }
            catch (Exception ex)
            {
                TelemetryHelper.SetCatchExceptionTag(activity, ex, "workspace.parsing", true, 
                    ("response.has_data", jsonRpcResponse.Result?.Data != null));
                Debug.LogError($"Failed to parse workspaces: {ex.Message}");
                throw;
            }

            activity?.SetTag("workspace.count", workspaces.Count);
            TracingUtility.AddEvent("workspace.parsed", new Dictionary<string, object>
            {
                ["workspace.count"] = workspaces.Count,
                ["sorted"] = true
            });

            // Logs the full serialized response after the parse succeeds.
            Debug.Log(JsonSerializer.Serialize(jsonRpcResponse) + "\n");

            if (isInitHttp)
            {
                activity?.SetTag("next_step", "start_app");
                try
                {
                    // The workspaces field must already hold the sorted list here, because
                    // ExecuteStartAppAsync iterates it directly.
                    await TelemetryHelper.StartApp(ExecuteStartAppAsync, true);
                }
                catch (Exception ex)
                {
                    TelemetryHelper.SetCatchExceptionTag(activity, ex, "start_app");
                    Debug.LogError($"Failed to start app: {ex.Message}");
                    throw;
                }
            }

            activity?.SetStatus(ActivityStatusCode.Ok);
            TracingUtility.AddEvent("workspace.get_all.completed", new Dictionary<string, object>
            {
                ["workspace.count"] = workspaces.Count,
                ["started_app"] = isInitHttp
            });
        }
        catch (Exception ex)
        {
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "workspace.get_all", true, ("init_http", isInitHttp));
            Debug.LogError($"ExecuteGetAllWorkspaceAsync failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// For each workspace in sorted order, walks the published apps and sends app_start for every
    /// app whose name contains "Portfolio" or "Portal", so each matching app is started once per
    /// workspace. For example, two workspaces and one Portfolio app produce two requests with
    /// different WorkspaceId values.
    /// </summary>
    public async Task ExecuteStartAppAsync(bool isInitialize, Activity activity)
    {
        try
        {
            foreach (var workspace in workspaces)
            {
                var workspaceId = workspace.Id;
                // The exact name "Main" sets the main workspace id; if several workspaces share
                // that name, the last one in sorted order wins.
                if (workspace.Name == "Main")
                {
                    gameManager.instantiateWindowController.mainWorkspace.workspaceId = workspaceId;
                }
                
                // This tag is overwritten on every pass, so it ends holding the last workspace's
                // id.
                activity?.SetTag("workspace.id", workspaceId);
                TracingUtility.AddEvent("app.start.workspace_selected", new Dictionary<string, object>
                {
                    ["workspace.id"] = workspaceId
                });

                // Reads the element stored by the install or update stage; those stages must have
                // run first.
                if (jsonPublishedApps.TryGetProperty("apps", out JsonElement apps))
                {
                    // Counters restart for each workspace, so the summary is written once per
                    // workspace.
                    int totalApps = 0, containerApps = 0, containerVisibleApps = 0;

                    foreach (var app in apps.EnumerateArray())
                    {
                        try
                        {
                            totalApps++;

                            if (app.TryGetProperty("app_config", out JsonElement appConfig) &&
                                appConfig.TryGetProperty("container", out JsonElement containerElement))
                            {
                                var appName = app.GetProperty("name").GetString();
                                var appId = app.GetProperty("id").GetString();
                                // The title, type, visible and icon properties are required here;
                                // a missing one throws into the per-app catch, and that app is
                                // neither started nor counted beyond totalApps.
                                var appTitle = appConfig.GetProperty("title").GetString();
                                var appType = appConfig.GetProperty("type").GetString();
                                var appUrl = "";
                                var isContainerEnabled = containerElement.GetBoolean();
                                // url is optional and falls back to an empty string.
                                if (appConfig.TryGetProperty("url", out JsonElement urlElement))
                                {
                                    appUrl = urlElement.GetString();
                                }

                                bool isVisible = appConfig.GetProperty("visible").GetBoolean();
                                var appIcon = app.GetProperty("icon").GetString();

                                if (isContainerEnabled)
                                {
                                    containerApps++;
                                }

                                if (isVisible)
                                {
                                    containerVisibleApps++;
                                }


                                // Unlike install and update, neither the container flag nor
                                // visibility gates this step, and Portal-named apps qualify as
                                // well.
                                if (appName.Contains("Portfolio") || appName.Contains("Portal"))
                                {
                                    var payload = new StartAppPayload
                                    {
                                        App = new StartApp
                                        {
                                            Id = appId,
                                            WorkspaceId = workspaceId
                                        }
                                    };

                                    TelemetryHelper.SetStartAppEvent(appId, appName, appTitle, appType, isContainerEnabled, isVisible);

                                    try
                                    {
                                        var response = await httpRequestNode.SendJsonRpcRequestAsync("app_start", payload);
                                        Debug.Log($"startappresp {JsonSerializer.Serialize(response)}\n");
                                    }
                                    catch (Exception ex)
                                    {
                                        TelemetryHelper.SetCatchExceptionTag(activity, ex, $"app.start.{appName.ToLower()}", false,
                                        ("app.id", appId), ("app.name", appName));
                                        Debug.LogError($"Failed to start app {appName} ({appId}): {ex.Message}");
                                        // Continue with next app instead of breaking the loop
                                        continue;
                                    }
                                    
                                    // Runs after each successful start, so buttons are set once
                                    // per workspace for the same app.
                                    gameManager.containerAppsController.SetButtons(appId, appName, appUrl);
                                }

                                // The title check is independent of the name filter above, so a
                                // Portal-titled app with any name updates the homebar button.
                                if (appTitle == "Portal")
                                {
                                    gameManager.homebarController.buttonPortalEntity.SetButtonProperty(appId, appName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TelemetryHelper.SetCatchExceptionTag(activity, ex, "app.processing", false, ("app.count", totalApps));
                            Debug.LogError($"Failed to process app at index {totalApps}: {ex.Message}");
                            // Continue with next app
                        }
                    }

                    TelemetryHelper.SetStartAppSummary(activity, totalApps, containerApps, containerVisibleApps, isInitialize);
                }

                // Status and the completion event are set inside the workspace loop; with an empty
                // workspace list neither happens.
                activity?.SetStatus(ActivityStatusCode.Ok);
                TracingUtility.AddEvent("application.start_app.completed", new Dictionary<string, object>
                {
                    ["workspace.id"] = workspaceId,
                    ["initialize"] = isInitialize
                });
            }
        }
        catch (Exception ex)
        {
            // Reached when something outside the per-app blocks fails, such as a null workspaces
            // list or unusable published-apps data; it tags and rethrows.
            TelemetryHelper.SetCatchExceptionTag(activity, ex, "application.start_app", true, ("initialize", isInitialize));
            Debug.LogError($"ExecuteStartAppAsync failed: {ex.Message}");
            throw;
        }
    }
}
