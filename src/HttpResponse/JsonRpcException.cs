using System;
using System.Text.Json;

// A JSON-RPC protocol error answered by the server.
public class JsonRpcException : Exception
{
    public JsonElement? Error { get; }
    public string Id { get; }

    public JsonRpcException(string message, JsonElement? error, string id) : base(message)
    {
        Error = error;
        Id = id;
    }
}
