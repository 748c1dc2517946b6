/// <summary>
/// JSON-RPC request envelope: version, method name, untyped params and id.
/// </summary>
public class JsonRpcRequest
{
    public string JsonRpc { get; set; }
    public string Method { get; set; }
    public object Params { get; set; }
    public string Id { get; set; }
}
