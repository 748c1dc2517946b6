/*
 * A JSON naming policy that lowercases names, so FirstName becomes firstname.
 */
using System.Text.Json;

public class LowercaseNamingPolicy : JsonNamingPolicy
{
    public override string ConvertName(string name)
    {
        return name.ToLower();
    }
}
