/*
 * Turns an activity's trace and span IDs into a W3C traceparent string: the TraceContextPropagator
 * writes its headers into a scratch dictionary, and one key is read back out.
 */
using System.Collections.Generic;
using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;

namespace Telemetry
{
    public static class TraceContextPropagation
    {
        private static readonly TraceContextPropagator propagator = new TraceContextPropagator();

        // The W3C traceparent of the activity, sent inside the JSON-RPC params.
        public static string GetTraceparentForJsonRpc(Activity activity)
        {
            if (activity == null)
            {
                return null;
            }

            var carrier = new Dictionary<string, string>();
            propagator.Inject(new PropagationContext(activity.Context, Baggage.Current), carrier, (c, key, value) => c[key] = value);
            // Gives null when the propagator wrote no traceparent, as for an activity whose
            // context holds default IDs.
            return carrier.TryGetValue("traceparent", out var traceparent) ? traceparent : null;
        }
    }
}
