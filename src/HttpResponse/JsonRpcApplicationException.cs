using System;

// An application error in the result of a JSON-RPC response.
public class JsonRpcApplicationException : Exception
{
    public string Id { get; }

    public JsonRpcApplicationException(string message, string id) : base(message)
    {
        Id = id;
    }
}
