/*
 * Shapes that System.Text.Json reads a JSON-RPC reply into. A protocol error sits in the top-level
 * error, which is null when absent, while result carries data and its own error string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

public class JsonRpcResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("result")]
    public JsonRpcResult Result { get; set; }

    [JsonPropertyName("error")]
    public JsonElement? Error { get; set; }
}

public class JsonRpcResult
{
    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }
}
