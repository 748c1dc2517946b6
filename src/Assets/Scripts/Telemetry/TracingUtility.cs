/*
 * Wraps async work in activities. Initialize stores the service whose source starts them. Each
 * TraceOperationAsync starts one activity tagged from the dictionary, hands it to the operation,
 * and disposes it when the awaited task ends. AddEvent writes to whatever activity is current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Telemetry
{
    public static class TracingUtility
    {
        /// <summary>
        /// Shared by every call. Until Initialize runs it is null, and activities are then built
        /// directly.
        /// </summary>
        private static TelemetryService telemetryService;

        public static void Initialize(TelemetryService service)
        {
            telemetryService = service;
        }

        public static async Task TraceOperationAsync(string operationName, Func<Activity, Task> operation, Dictionary<string, object> tags)
        {
            using (var activity = StartActivity(operationName, tags))
            {
                // The using block stops the activity even when the operation throws. The exception
                // still reaches the caller, and no error status is recorded.
                await operation(activity);
            }
        }

        public static async Task<T> TraceOperationAsync<T>(string operationName, Func<Activity, Task<T>> operation, Dictionary<string, object> tags)
        {
            using (var activity = StartActivity(operationName, tags))
            {
                return await operation(activity);
            }
        }

        public static void AddEvent(string name, Dictionary<string, object> attributes = null)
        {
            // With no current activity the event is dropped.
            Activity.Current?.AddEvent(new ActivityEvent(name, tags: attributes == null ? null : new ActivityTagsCollection(attributes)));
        }

        // Never null: before Initialize, or without a listener, the activity is started on its own.
        private static Activity StartActivity(string operationName, Dictionary<string, object> tags)
        {
            var activity = telemetryService?.ActivitySource.StartActivity(operationName) ?? new Activity(operationName).Start();
            // Null tags leave the activity untagged.
            foreach (var tag in tags ?? new Dictionary<string, object>())
            {
                activity.SetTag(tag.Key, tag.Value);
            }
            return activity;
        }
    }
}
