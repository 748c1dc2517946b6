/*
 * Saves a window's layout to the backend. UpdateApp finds the published app entry that owns the
 * window and asks UpdateProps for that app's full settings array, with this window's entry
 * rebuilt. It sends the array as an app_update_state JSON-RPC request, except for the tutorial
 * window, which rewrites the workspace windows instead, and then refetches all workspaces so the
 * cached copy matches. UpdateProps builds the array from the workspace's stored settings, and
 * GetUpdatedSettings supplies the props object for new and nested windows. Both rely on Awake
 * having found InitHttp, with its published apps and workspaces already loaded.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

public class SaveWindowController : MonoBehaviour
{
    /// <summary>
    /// Sibling component on the same GameObject; it supplies loadWorkspaceController for the
    /// tutorial path.
    /// </summary>
    private PersistencyManager persistencyManager;
    /// <summary>
    /// Found once in the scene at Awake; it provides the published apps, the cached workspaces, the
    /// request node and the workspace refetch.
    /// </summary>
    private InitHttp initHttp;

    private void Awake()
    {
        persistencyManager = GetComponent<PersistencyManager>();
        initHttp = FindFirstObjectByType<InitHttp>();
    }

    /// <summary>
    /// workspaceId is written into the saved props, while the workspace targeted by the request
    /// comes from the window's own settings. Every exception is caught and logged here, so a caller
    /// that queues saves keeps running after one fails.
    /// </summary>
    public async Task UpdateApp(WindowEntity windowEntity, bool isInstantiated, string workspaceId, bool isDeleted = false, int forceWorkspaceId = -1)
    {
        try
        {
            WindowSettings windowSettings = windowEntity.windowSettings;

            JsonElement appsElement;
            // If the published apps have no "apps" property, nothing is saved.
            bool appsExists = initHttp.jsonPublishedApps.TryGetProperty("apps", out appsElement);

            string currentAppId = windowSettings.appId;

            // Windows whose guid contains "initial" are never saved.
            if (appsExists && !windowSettings.guid.Contains("initial"))
            {
                foreach (var item in appsElement.EnumerateArray())
                {
                    JsonElement appConfig;
                    // Only published apps with an app_config.container entry are candidates; any
                    // other app is skipped before its id is read.
                    if (!item.TryGetProperty("app_config", out appConfig) || !appConfig.TryGetProperty("container", out _))
                    {
                        continue;
                    }

                    JsonElement id = item.GetProperty("id");

                    // An app is handled when its id equals the window's appId; the tutorial window
                    // and action windows instead take the first container app reached.
                    if (id.GetString() != currentAppId && windowSettings.guid != "tutorialguid" && !windowEntity.isActionWindow)
                    {
                        continue;
                    }

                    // An action window is saved through its parent portfolio, whose entry nests
                    // the action windows (see UpdateProps).
                    if (windowEntity.isActionWindow)
                    {
                        windowEntity = windowEntity.parentPortfolio;
                        windowSettings = windowEntity.windowSettings;
                    }

                    // Fall back to the first workspace
                    Workspace workspace = GetWorkspaceEntity.GetWorkspace(windowEntity.windowSettings.workspaceId, initHttp.workspaces) ?? initHttp.workspaces[0];

                    // Update properties
                    object[] newSettingsList = UpdateProps(
                        windowEntity,
                        workspace,
                        workspaceId,
                        isInstantiated,
                        isDeleted,
                        forceWorkspaceId
                        );

                    // The tutorial window sends no app update; its state is pushed by rewriting
                    // the workspace windows.
                    if (windowSettings.guid != "tutorialguid")
                    {
                        UpdateAppStatePayload updateAppState = new()
                        {
                            App = new UpdateAppState
                            {
                                Id = windowSettings.appId,
                                WorkspaceId = workspace.Id,
                                WindowPosition = null,
                                Settings = newSettingsList,
                                Traceparent = Guid.NewGuid().ToString(),
                            }
                        };
                        // Each request carries a fresh Guid string as Traceparent and leaves
                        // WindowPosition null.
                        await initHttp.httpRequestNode.SendJsonRpcRequestAsync("app_update_state", updateAppState);
                    }
                    else
                    {
                        await persistencyManager.loadWorkspaceController.UpdateWorkspaceWindows();
                    }

                    // Refetch all workspaces with isInitHttp false so later lookups see the saved
                    // settings.
                    await TelemetryHelper.GetAllWorkspace(initHttp.ExecuteGetAllWorkspaceAsync, false);
                    // Returning after the first handled app means at most one request is sent per
                    // call.
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("UpdateApp: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the {id, props} entries to store for the app. For each workspace app whose id
    /// matches the window's appId (for the tutorial window, the first app that has settings), the
    /// stored entries are copied in order, with this window's entry rebuilt, or left out when
    /// isDeleted. If no stored entry had the window's guid and it is not deleted, a fresh entry is
    /// appended. Example: stored [A, B], saving C gives [A, B, C]; saving B with isDeleted gives
    /// [A].
    /// </summary>
    public object[] UpdateProps(WindowEntity windowEntity, Workspace workspace, string workspaceId, bool isInstantiated = false, bool isDeleted = false, int forceWorkspaceId = -1)
    {
        WindowSettings windowSettings = windowEntity.windowSettings;

        bool settingsChanged = false;
        List<object> items = new List<object>();

        if (workspace != null)
        {
            foreach (var item in workspace.Apps)
            {
                // Apps without stored settings contribute nothing.
                if (item.Value.Settings != null)
                {
                    if (item.Value.Id.ToString() == windowSettings.appId || windowSettings.guid == "tutorialguid")
                    {
                        JsonElement jsonElement = item.Value.Settings.Value;
                        JsonElement settingsJsonElement;
                        if (windowSettings.guid == "tutorialguid")
                        {
                            // The tutorial window reads the workspace's Windows array instead of
                            // an app's settings; a missing or non-array value skips the app.
                            if (workspace.Windows == null || workspace.Windows.Value.ValueKind != JsonValueKind.Array)
                            {
                                continue;
                            }
                            settingsJsonElement = workspace.Windows.Value;
                        }
                        else
                        {
                            settingsJsonElement = jsonElement;
                        }

                        // Each entry needs a string id, and every entry other than this window's
                        // needs props; otherwise GetProperty throws.
                        foreach (var setting in settingsJsonElement.EnumerateArray())
                        {
                            if (setting.GetProperty("id").GetString() == windowSettings.guid)
                            {
                                List<string> workspaceIds = new List<string>();
                                JsonElement windowProps;
                                JsonElement workspaceIdElement;
                                if (setting.TryGetProperty("props", out windowProps))
                                {
                                    if (windowProps.TryGetProperty("workspaceid", out workspaceIdElement))
                                    {
                                        try
                                        {
                                            workspaceIds = JsonSerializer.Deserialize<List<string>>(workspaceIdElement.GetRawText()) ?? new List<string>();
                                        }
                                        catch (Exception)
                                        {
                                            workspaceIds = new List<string>();
                                        }
                                    }
                                }

                                // This is set even when deleting, so the final append below is
                                // skipped and the deleted entry simply disappears.
                                settingsChanged = true;
                                if (!isDeleted)
                                {
                                    List<object> windows = new List<object>();
                                    // Action windows are nested under this entry as a windows
                                    // array. Each gets props from GetUpdatedSettings with the same
                                    // workspaceId, and null slots are skipped.
                                    if (windowEntity.actionWindows.Count > 0)
                                    {
                                        foreach (var window in windowEntity.actionWindows)
                                        {
                                            if (window != null)
                                            {
                                                windows.Add(new
                                                {
                                                    id = window.windowSettings.guid,
                                                    props = GetUpdatedSettings(window, workspaceId)
                                                });
                                            }
                                        }
                                    }
                                    // The rebuilt entry takes current values from the window
                                    // settings; with no action windows, its windows property is an
                                    // empty array rather than absent.
                                    items.Add(new
                                    {
                                        id = windowSettings.guid,
                                        props = new
                                        {
                                            portalWorkspaceId = windowSettings.portalWorkspaceId,
                                            workspaceid = workspaceId,
                                            appId = windowSettings.appId,
                                            propertyId = windowSettings.propertyId,
                                            title = windowSettings.title,
                                            winType = windowEntity.windowType.ToString(),
                                            position = windowSettings.position,
                                            portalWorkspacePosition = windowSettings.portalWorkspacePosition,
                                            scale = windowSettings.scale,
                                            resolution = windowSettings.contentResolution,
                                            url = windowSettings.url,
                                            windows = windows.Count > 0 ? windows.ToArray() : Array.Empty<object>(),
                                            index = 0
                                        }
                                    });
                                }
                            }
                            else
                            {
                                // Other entries keep their stored props: the raw JSON is
                                // deserialized to an object so it serializes back unchanged.
                                items.Add(new
                                {
                                    id = setting.GetProperty("id").GetString(),
                                    props = JsonSerializer.Deserialize<object>(setting.GetProperty("props").GetRawText())
                                });
                            }
                        }

                        // The workspace's windows are added once, whatever the number of apps
                        if (windowSettings.guid == "tutorialguid")
                        {
                            break;
                        }
                    }
                }
            }
        }

        // settingsChanged is still false here when the workspace is null, no app matched, or no
        // entry had this guid.
        if (!settingsChanged && !isDeleted)
        {
            Debug.Log("added new settings");
            items.Add(new
            {
                id = windowSettings.guid,
                props = GetUpdatedSettings(
                    windowEntity,
                    workspaceId
                )
            });
        }

        return items.ToArray();
    }

    /// <summary>
    /// Builds the props object for one window; the anonymous type's property names become the
    /// stored JSON keys. With isPortfolio it also carries the supplied windows list, which may be
    /// null; otherwise there is no windows property at all. index is always 0.
    /// </summary>
    public object GetUpdatedSettings(WindowEntity windowEntity, string workspaceId, bool isPortfolio = false, List<object> windows = null)
    {
        WindowSettings settings = windowEntity.windowSettings;

        if (isPortfolio)
        {
            return new
            {
                portalWorkspaceId = settings.portalWorkspaceId,
                workspaceid = workspaceId,
                appId = settings.appId,
                propertyId = settings.propertyId,
                title = settings.title,
                winType = windowEntity.windowType.ToString(),
                position = settings.position,
                portalWorkspacePosition = settings.portalWorkspacePosition,
                scale = settings.scale,
                resolution = settings.contentResolution,
                url = settings.url,
                windows = windows,
                index = 0,
            };
        }

        return new
        {
            portalWorkspaceId = settings.portalWorkspaceId,
            workspaceid = workspaceId,
            appId = settings.appId,
            propertyId = settings.propertyId,
            title = settings.title,
            winType = windowEntity.windowType.ToString(),
            position = settings.position,
            portalWorkspacePosition = settings.portalWorkspacePosition,
            scale = settings.scale,
            resolution = settings.contentResolution,
            url = settings.url,
            index = 0,
        };
    }

}
