// A broadcast to the Portfolio page, serialized with its C# names.
public class UpdatePortfolioState
{
    public string jsonrpc { get; set; }
    public string method { get; set; }
    public string id { get; set; }
    public Params @params { get; set; }
}

public class Params
{
    public string component { get; set; }
    public string id { get; set; }
    public bool active { get; set; }
}
