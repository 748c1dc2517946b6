/*
 * Sends JSON-RPC 2.0 requests by HTTP POST to the configured app store API and hands back the
 * parsed response as a task, with each call wrapped in a tracing span. SendJsonRpcRequestAsync
 * passes ExecuteJsonRpcRequestAsync to TracingUtility along with span attributes. That method
 * registers a TaskCompletionSource and a callback under a new GUID id, places a traceparent inside
 * the parameters, posts the body and polls until Unity finishes the transfer. When the transfer
 * succeeds, OnRequestCompleted parses the reply and completes or faults the waiting task through
 * the two dictionaries keyed by that id. A finally block then removes both entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;
using Telemetry;
using OpenTelemetry.Trace;
using OpenTelemetry.Context.Propagation;
using Debug = UnityEngine.Debug;

public class HttpRequestNode : MonoBehaviour
{
    /// <summary>
    /// Pending tasks keyed by request id. An entry lives from just before the POST until the
    /// finally block, so a response is matched only while its request is in flight.
    /// </summary>
    private Dictionary<string, TaskCompletionSource<JsonRpcResponse>> _taskCompletionSources = new Dictionary<string, TaskCompletionSource<JsonRpcResponse>>();
    /// <summary>
    /// Per-request callbacks under the same ids; each one completes its request's task with the
    /// parsed response.
    /// </summary>
    private readonly Dictionary<string, RequestCallback> _callbacks =
        new Dictionary<string, RequestCallback>();

    public string _appstoreApiUrl;

    public delegate void RequestCallback(JsonRpcResponse response);

    private void Awake()
    {
        // Read once at startup. If configuration failed to load, GetConfig returns null and this
        // line throws.
        _appstoreApiUrl = Configuration.Instance.GetConfig().AppstoreApiUrl;
    }

    /// <summary>
    /// Wraps the request in a traced operation. TracingUtility receives the POST method, endpoint
    /// URL and JSON-RPC method as span attributes.
    /// </summary>
    public async Task<JsonRpcResponse> SendJsonRpcRequestAsync(
        string method,
        object parameters = null
    )
    {

        // For example, method app_stop_all_apps gives the span name
        // http.jsonrpc.app_stop_all_apps.
        var operationName = $"http.jsonrpc.{method}";

        Func<Activity, Task<JsonRpcResponse>> operation = async activity =>
            {
                return await ExecuteJsonRpcRequestAsync(method, parameters, activity);
            };

        Dictionary<string, object> attributes = new Dictionary<string, object>
        {
            { "http.method", "POST" },
            { "http.url", _appstoreApiUrl },
            { "jsonrpc.method", method },
            { "service.name", "appstore-api" }
        };

        return await TracingUtility.TraceOperationAsync<JsonRpcResponse>(operationName, operation, attributes);
    }
    private async Task<JsonRpcResponse> ExecuteJsonRpcRequestAsync(
        string method,
        object parameters,
        Activity activity
    )
    {
        // The same GUID is sent as the JSON-RPC id and used as the dictionary key, so the server
        // must echo it back for the response to be matched.
        var requestId = Guid.NewGuid().ToString();

        // Create task completion source for this request
        var tcs = new TaskCompletionSource<JsonRpcResponse>();

        // Callback is just a fallback in case something goes wrong.
        _callbacks[requestId] = (JsonRpcResponse response) =>
        {
            // SetResult throws InvalidOperationException if the task has already been completed.
            tcs.SetResult(response);
        };

        _taskCompletionSources[requestId] = tcs;
        
        // Handle parameters and traceparent injection
        object finalParams = parameters;
        var traceparent = TraceContextPropagation.GetTraceparentForJsonRpc(activity);
        
        // With no traceparent, the parameters are sent exactly as given, including null.
        if (!string.IsNullOrEmpty(traceparent))
        {
            // Create a mutable copy of parameters in lowercase
            var lowercaseParams = new Dictionary<string, object>();
            
            // For null parameters the traceparent becomes a top-level parameter. In the non-null
            // case it goes one level down, inside the first value.
            if (parameters == null)
            {
                // For null parameters, create new object with just traceparent
                finalParams = new Dictionary<string, object> { { "traceparent", traceparent } };
            }
            else
            {
                // Camel to lower case (for the function) - creates a mutable copy
                if (parameters is Dictionary<string, object> existingDict)
                {
                    // Already a dictionary, copy it
                    foreach (var kvp in existingDict)
                    {
                        // Shallow copy: keys keep their spelling and nested values are shared with
                        // the caller's dictionary. The inner-dictionary branch below copies again,
                        // so the caller's nested dictionary is not changed.
                        lowercaseParams[kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    // Convert to dictionary
                    lowercaseParams = JsonSerializer.Deserialize<Dictionary<string, object>>(
                        JsonSerializer.Serialize(parameters, new JsonSerializerOptions { PropertyNamingPolicy = new LowercaseNamingPolicy() })
                    );
                }

                // Add traceparent field to the function id dictionary
                if (lowercaseParams.Count > 0)
                {
                    // Get the first key (function ID)
                    var functionId = lowercaseParams.Keys.First();

                    // Get the existing dictionary and add traceparent
                    var existingValue = lowercaseParams[functionId];
                    // Only the value under the key that Keys.First() returns receives the
                    // traceparent. Other keys are left alone, a null value gets none, and an empty
                    // dictionary is sent as it is. For an anonymous object such as new { request =
                    // new { traceparent = id } }, the JSON round trip gives one key whose value
                    // arrives as a JsonElement.
                    if (existingValue != null)
                    {
                        // Convert to dictionary to add traceparent
                        Dictionary<string, object> innerDict;
                        // Values from the JSON round trip arrive as JsonElement, and the inner
                        // value must be a JSON object, since deserializing anything else into a
                        // dictionary throws JsonException. The traceparent assignment below
                        // overwrites any traceparent the caller already put there.
                        if (existingValue is JsonElement element)
                        {
                            // Convert JsonElement to dictionary
                            innerDict = JsonSerializer.Deserialize<Dictionary<string, object>>(element.GetRawText());
                        }
                        else if (existingValue is Dictionary<string, object> dict)
                        {
                            // Already a dictionary, create a copy
                            innerDict = new Dictionary<string, object>(dict);
                        }
                        else
                        {
                            // Convert to dictionary
                            innerDict = JsonSerializer.Deserialize<Dictionary<string, object>>(
                                JsonSerializer.Serialize(existingValue, new JsonSerializerOptions { PropertyNamingPolicy = new LowercaseNamingPolicy() })
                            );
                        }

                        // Add traceparent to the dictionary
                        innerDict["traceparent"] = traceparent;

                        // Update the outer dictionary
                        lowercaseParams[functionId] = innerDict;
                    }
                }

                // Keep the original lowercase dictionary as finalParams
                finalParams = lowercaseParams;
            }

            // The span records the same traceparent that was placed in the body.
            activity?.SetTag("jsonrpc.traceparent", traceparent);
        }

        // Use lowercase params (with traceparent if available) for the entire JSON-RPC request
        var jsonData = JsonSerializer.Serialize(new JsonRpcRequest
        {
            JsonRpc = "2.0",
            Method = method,
            Params = finalParams, // This now contains the lowercase params with traceparent inside the function id
            Id = requestId
        }, new JsonSerializerOptions 
        { 
            IgnoreNullValues = true,
            PropertyNamingPolicy = new LowercaseNamingPolicy() // Convert to lowercase (but don't modify function ID)
        });

        // jsonData omits Params when it is null. Its naming policy renames the request's own
        // properties but not dictionary keys, which System.Text.Json renames only through
        // DictionaryKeyPolicy.
        activity?.SetTag("http.request.body.size", jsonData.Length);
        activity?.SetTag("jsonrpc.request.id", requestId);
        activity?.SetTag("jsonrpc.has_traceparent", !string.IsNullOrEmpty(traceparent));
        activity?.SetTag("jsonrpc.method", method);

        TracingUtility.AddEvent("http.request.start", new()
        {
            { "request.id", requestId },
            { "request.method", method },
            { "request.size", jsonData.Length },
            { "traceparent.in_body", activity != null }
        });

        try
        {
            // The using block disposes the request. OnRequestCompleted runs inside it, before the
            // finally block clears the dictionaries, which is what lets the response find its
            // entry.
            using (UnityWebRequest request = new UnityWebRequest(_appstoreApiUrl, "POST"))
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                var operation = request.SendWebRequest();

                // Wait for completion
                while (!operation.isDone)
                {
                    // Polls the Unity operation, yielding back to the caller on each pass instead
                    // of blocking the thread until the transfer ends.
                    await Task.Yield();
                }


                // Connection failures and HTTP error statuses, which UnityWebRequest reports as
                // ProtocolError, take this branch and fault the task without reading the body.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"HTTP Request failed: {request.error}");
                    activity?.SetStatus(ActivityStatusCode.Error, $"HTTP request failed with error: {request.error}");
                    activity?.SetTag("error.code", request.error.ToString());
                    
                    // Add error event
                    TracingUtility.AddEvent("http.request.error", new()
                    {
                        { "error.code", request.error.ToString() },
                        { "error.message", $"HTTP request failed with error: {request.error}" }
                    });

                    // Track HTTP error
                    try
                    {
                        var exception = new Exception($"HTTP request failed: {request.error}");
                        UnityEngine.Debug.LogWarning($"{exception}: HttpRequestError");
                    }
                    catch (Exception trackingEx)
                    {
                        Debug.LogError($"Failed to track HTTP request error: {trackingEx.Message}");
                    }

                    // The fault surfaces when the task is awaited at the end of this method.
                    tcs.SetException(new Exception($"HTTP request failed: {request.error}"));
                }
                else
                {
                    OnRequestCompleted(
                        request,
                        request.downloadHandler.text,
                        request.responseCode
                    );
                }
            }
        }
        
        catch (Exception e)
        {
            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            activity?.SetTag("error.type", e.GetType().Name);
            activity?.SetTag("error.message", e.Message);
            
            TracingUtility.AddEvent("http.request.error", new()
            {
                { "error.type", e.GetType().Name },
                { "error.message", e.Message }
            });

            // Exceptions rethrown by OnRequestCompleted also end up here.
            tcs.SetException(e);
        }
        finally
        {
            // Runs on every path, so no entry outlives its request, whether or not the response
            // was matched.
            _callbacks.Remove(requestId);
            _taskCompletionSources.Remove(requestId);
        }

        // Returns the response set by the callback, or rethrows the exception set on the task.
        return await tcs.Task;
    }

    private void OnRequestCompleted(
        UnityWebRequest request,
        string responseText,
        long responseCode
    )
    {
        // Uses the ambient Activity.Current instead of a span passed in, so tags go to whichever
        // activity is current on this thread.
        var activity = System.Diagnostics.Activity.Current;

        try
        {
            // Add response information to current activity
            activity?.SetTag("http.response.status_code", responseCode);
            activity?.SetTag("http.response.body.size", responseText?.Length ?? 0);

            TracingUtility.AddEvent("http.response.received", new()
            {
                { "response.status_code", responseCode },
                { "response.size", responseText?.Length ?? 0 },
                { "response.result", request.result }
            });

            // Check for HTTP error codes
            if (responseCode < 200 || responseCode >= 300)
            {
                try
                {
                    activity?.SetStatus(ActivityStatusCode.Error, $"HTTP request failed with status code: {responseCode}");
                    activity?.SetTag("http.response.error", true);

                    // Create exception for proper tracking
                    var errorMessage = $"HTTP request failed with status code: {responseCode}";
                    var exception = new Exception(errorMessage);

                    // Build detailed error information
                    var additionalData = new Dictionary<string, object>
                    {
                        { "status_code", responseCode },
                        { "result", request.result },
                        { "api_url", _appstoreApiUrl },
                        { "error.message", errorMessage }
                    };

                    // Capture the response body, truncated
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        try
                        {
                            // The body is capped at 1000 characters in the event and 500 in the
                            // span tag. A 1200-character body, for example, is stored as its first
                            // 1000 characters plus the truncation marker and tagged with its first
                            // 500 plus the marker.
                            if (responseText.Length <= 1000)
                            {
                                additionalData["response_body"] = responseText;
                                activity?.SetTag("http.response.error_body", responseText.Substring(0, Math.Min(500, responseText.Length)));
                            }
                            else
                            {
                                additionalData["response_body"] = responseText.Substring(0, 1000) + "... (truncated)";
                                activity?.SetTag("http.response.error_body", responseText.Substring(0, 500) + "... (truncated)");
                            }
                        }
                        catch
                        {
                            // Ignore errors when serializing response body
                        }
                    }

                    // Track the HTTP error
                    UnityEngine.Debug.LogWarning($"{exception}: HttpResponseError");
                    TracingUtility.AddEvent("http.response.error", additionalData);
                }
                catch (Exception trackingEx)
                {
                    Debug.LogError($"Failed to track HTTP response error: {trackingEx.Message}");
                }
            }
            else
            {
                activity?.SetStatus(ActivityStatusCode.Ok);
                activity?.SetTag("http.response.success", true);
            }

            // Deserialize throws on an empty or malformed body, and a literal null body leaves
            // response null so the Error check throws. Either way the catch below logs the
            // exception and rethrows it.
            var response = JsonSerializer.Deserialize<JsonRpcResponse>(responseText);
            var responseId = response?.Id;

            activity?.SetTag("jsonrpc.response.id", responseId);

            // Check for protocol-level JSON-RPC errors
            if (response.Error != null)
            {
                var errorMessage = $"JSON-RPC error: {JsonSerializer.Serialize(response.Error)}";
                Debug.LogError(errorMessage);
                activity?.SetStatus(ActivityStatusCode.Error, errorMessage);
                activity?.SetTag("jsonrpc.error", true);

                TracingUtility.AddEvent("jsonrpc.error", new()
                {
                    { "response.id", responseId },
                    { "error.type", "jsonrpc_protocol_error" },
                    { "error.message", errorMessage }
                });

                // Call TaskCompletionSource with JsonRpcException
                if (_taskCompletionSources.TryGetValue(responseId, out var tcs))
                {
                    _callbacks.Remove(responseId);
                    _taskCompletionSources.Remove(responseId);

                    // Create JsonRpcException (protocol level)
                    var jsonRpcException = new JsonRpcException(errorMessage, response.Error, responseId);
                    tcs.SetException(jsonRpcException);
                }
                return;
            }

            // Check for application-level response errors
            if (response.Result != null && !string.IsNullOrEmpty(response.Result.Error))
            {
                var applicationError = $"Application error: {response.Result.Error}";
                activity?.SetStatus(ActivityStatusCode.Error, applicationError);
                activity?.SetTag("application.error", true);

                TracingUtility.AddEvent("jsonrpc.application_error", new()
                {
                    { "response.id", responseId },
                    { "error.type", "application_error" },
                    { "error.message", response.Result.Error }
                });

                // Call TaskCompletionSource with application exception
                if (_taskCompletionSources.TryGetValue(responseId, out var appTcs))
                {
                    _callbacks.Remove(responseId);
                    _taskCompletionSources.Remove(responseId);

                    // Create JsonRpcApplicationException (application level)
                    var appException = new JsonRpcApplicationException(response.Result.Error, responseId);
                    appTcs.SetException(appException);

                    TracingUtility.AddEvent("http.request.completed", new()
                    {
                        { "request.id", responseId },
                        { "success", false },
                        { "error.type", "application_error" }
                    });
                }
                return;
            }

            // Success response
            TracingUtility.AddEvent("jsonrpc.response.processed", new()
            {
                { "response.id", responseId },
                { "response.has_result", response.Result != null }
            });

            // On success, the stored callback completes the task with the response before both
            // entries are removed.
            if (responseId != null && _callbacks.TryGetValue(responseId, out var callback))
            {
                callback(response);
                _callbacks.Remove(responseId);
                _taskCompletionSources.Remove(responseId);

                TracingUtility.AddEvent("http.request.completed", new()
                {
                    { "request.id", responseId },
                    { "success", true }
                });
            }
            else
            {
                // Without a matching entry, the response is only logged and traced, and no task is
                // completed here.
                Debug.LogWarning($"No callback found for request ID: {responseId}");

                try
                {
                    var exception = new Exception($"No callback found for request ID: {responseId}");
                    UnityEngine.Debug.LogWarning($"{exception}: CallbackNotFound");
                }
                catch (Exception trackingEx)
                {
                    Debug.LogError($"Failed to track callback not found error: {trackingEx.Message}");
                }

                activity?.SetStatus(ActivityStatusCode.Error, $"No callback found for request ID: {responseId}");
                activity?.SetTag("callback.found", false);

                TracingUtility.AddEvent("http.callback.not_found", new()
                {
                    { "request.id", responseId },
                    { "error.message", $"No callback found for request ID: {responseId}" }
                });
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"An error occurred while processing request: {e.Message}");

            try
            {
                UnityEngine.Debug.LogWarning($"{e}: Error processing HTTP response");
            }
            catch (Exception trackingEx)
            {
                Debug.LogError($"Failed to track HTTP response processing error: {trackingEx.Message}");
            }

            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            activity?.SetTag("error.type", e.GetType().Name);
            activity?.SetTag("error.message", e.Message);

            TracingUtility.AddEvent("http.response.processing_error", new()
            {
                { "error.type", e.GetType().Name },
                { "error.message", e.Message }
            });
            // The rethrow sends the exception into the catch of ExecuteJsonRpcRequestAsync, which
            // faults the task.
            throw;
        }
    }
}
