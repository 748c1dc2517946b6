/*
 * Telemetry helpers built on System.Diagnostics Activity and the project's TracingUtility. The
 * static setters write tags onto an activity, skipping them when it is null, and always record a
 * named event with a key/value dictionary. The async wrappers run a supplied delegate inside
 * TracingUtility.TraceOperationAsync under a fixed operation name and attributes, passing the
 * delegate the activity it is given. GetCatchDictionary is an instance method, so
 * SetCatchExceptionTag creates a throwaway instance to call it.
 */
using UnityEngine;
using System.Diagnostics;
using Telemetry;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

public class TelemetryHelper
{
    /// <summary>
    /// Starts with error.type and error.message, then applies extras. Entries with a null or empty
    /// key are dropped, and later keys overwrite earlier ones, including the error keys. Example:
    /// an extra ("error.message", "x") replaces the exception message.
    /// </summary>
    private Dictionary<string, object> GetCatchDictionary(Exception ex, params (string key, object value)[] extras)
    {
        var dictionary = new Dictionary<string, object>
        {
            { "error.type", ex.GetType().Name },
            { "error.message", ex.Message }
        };

        foreach (var extra in extras)
        {
            if (!string.IsNullOrEmpty(extra.key))
            {
                dictionary[extra.key] = extra.value;
            }
        }

        return dictionary;
    }

    /// <summary>
    /// With hasSetStatus false, the activity's status is left as it was. For the title
    /// "workspace.get_all", this tags "workspace.get_all.failed" = true and records the event
    /// "workspace.get_all.error". The event is recorded even when activity is null.
    /// </summary>
    public static void SetCatchExceptionTag(Activity activity, Exception ex, string title, bool hasSetStatus = true, params (string key, object value)[] extras)
    {
        if (hasSetStatus)
        {
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
        }
        activity?.SetTag("error.type", ex.GetType().Name);
        activity?.SetTag("error.message", ex.Message);
        activity?.SetTag($"{title}.failed", true);

        TracingUtility.AddEvent($"{title}.error", new TelemetryHelper().GetCatchDictionary(ex, extras));
    }

    /// <summary>
    /// Records an event named by title (an empty name when null), with app.id, app.name and
    /// app.is_portfolio. Extras with non-empty keys are added after these and can overwrite them.
    /// </summary>
    public static void SetTracingProcess(string title, string appId, string appName, bool isPortfolio, params (string key, object value)[] extras)
    {
        var dictionary = new Dictionary<string, object>
        {
            { "app.id", appId },
            { "app.name", appName },
            { "app.is_portfolio", isPortfolio }
        };

        foreach (var extra in extras)
        {
            if (!string.IsNullOrEmpty(extra.key))
            {
                dictionary[extra.key] = extra.value;
            }
        }

        TracingUtility.AddEvent(title ?? "", dictionary);
    }

    /// <summary>
    /// status names the counter key, so "installed" writes apps.installed. The event is
    /// "app.installation.summary" only for "installed"; any other status gives
    /// "app.update.summary".
    /// </summary>
    public static void SetAppsStatusSummary(Activity activity, string status, int totalApps, int containerApps, int installedApps, int skippedApps)
    {
        activity?.SetTag("apps.total", totalApps);
        activity?.SetTag("apps.container", containerApps);
        activity?.SetTag($"apps.{status}", installedApps);
        activity?.SetTag("apps.skipped", skippedApps);

        string appStatus = status == "installed" ? "installation" : "update";

        TracingUtility.AddEvent($"app.{appStatus}.summary", new Dictionary<string, object>
        {
            { "apps.total", totalApps },
            { "apps.container", containerApps },
            {$"apps.{status}", installedApps},
            { "apps.skipped", skippedApps }
        });
    }

    /// <summary>
    /// The tags use *_count keys while the event uses apps.total, apps.container and apps.visible,
    /// and it adds the initialize flag.
    /// </summary>
    public static void SetStartAppSummary(Activity activity, int appCount, int containerAppCount, int visibleAppCount, bool isInitialize)
    {
        activity?.SetTag("apps.total_count", appCount);
        activity?.SetTag("apps.container_count", containerAppCount);
        activity?.SetTag("apps.visible_count", visibleAppCount);

        TracingUtility.AddEvent("app.start.summary", new Dictionary<string, object>
        {
            { "apps.total", appCount },
            { "apps.container", containerAppCount },
            { "apps.visible", visibleAppCount },
            { "initialize", isInitialize }
        });
    }

    /// <summary>
    /// The event name lowercases the app name, so "Chat" gives "app.start.chat"; a null appName
    /// throws.
    /// </summary>
    public static void SetStartAppEvent(string appId, string appName, string title, string type, bool isContainer, bool isVisible)
    {
        TracingUtility.AddEvent($"app.start.{appName.ToLower()}", new Dictionary<string, object>
        {
            { "app.id", appId },
            { "app.name", appName },
            { "app.title", title },
            { "app.type", type },
            { "app.is_container", isContainer },
            { "app.is_visible", isVisible }
        });
    }

    // Helper methods for common operations
    public static async Task GetHttpPublishedApps(Func<Activity, Task> ExecuteGetHttpPublishedAppsAsync)
    {
        await TracingUtility.TraceOperationAsync(
            "http.published_apps.fetch",
            async activity => await ExecuteGetHttpPublishedAppsAsync(activity),
            new Dictionary<string, object>
            {
                { "operation.type", "published_apps_fetch" },
                { "service.name", "appstore-service" }
            });
    }

    public static async Task InstallApp(JsonElement response, Func<JsonElement, Activity, Task> ExecuteInstallAppAsync)
    {
        // The response is forwarded unchanged to the delegate together with the activity.
        await TracingUtility.TraceOperationAsync(
            "application.install_apps",
            async activity => await ExecuteInstallAppAsync(response, activity),
            new Dictionary<string, object>
            {
                { "operation.type", "app_installation" },
                { "service.name", "app-service" }
            });
    }

    public static async Task UpdateApp(JsonElement response, Func<JsonElement, Activity, Task> ExecuteUpdateAppAsync)
    {
        await TracingUtility.TraceOperationAsync(
            "application.update_apps",
            async activity => await ExecuteUpdateAppAsync(response, activity),
            new Dictionary<string, object>
            {
                { "operation.type", "app_update" },
                { "service.name", "app-service" }
            });
    }

    public static async Task GetAllWorkspace(Func<bool, Activity, Task> ExecuteGetAllWorkspaceAsync, bool isInitHttp = true)
    {
        // isInitHttp is both passed to the delegate and recorded as the init_http attribute;
        // SaveWindowController calls this with false.
        await TracingUtility.TraceOperationAsync(
            "workspace.get_all",
            async activity => await ExecuteGetAllWorkspaceAsync(isInitHttp, activity),
            new Dictionary<string, object>
            {
                { "operation.type", "workspace_fetch" },
                { "init_http", isInitHttp },
                { "service.name", "workspace-service" }
            });
    }

    public static async Task StartApp(Func<bool, Activity, Task> ExecuteStartAppAsync, bool isInitialize = true)
    {
        // isInitialize is both passed to the delegate and recorded as the initialize attribute,
        // defaulting to true.
        await TracingUtility.TraceOperationAsync(
            "application.start_app",
            async activity => await ExecuteStartAppAsync(isInitialize, activity),
            new Dictionary<string, object>
            {
                { "operation.type", "app_startup" },
                { "initialize", isInitialize },
                { "service.name", "app-service" }
            });
    }

}
