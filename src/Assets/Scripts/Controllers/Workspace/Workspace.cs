/*
 * Deserializes the server's workspace list with System.Text.Json, mapping the lower-case JSON
 * names onto these properties. Settings and windows stay as raw JsonElement values, and apps are
 * keyed by string.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Workspace
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("settings")]
    public JsonElement? Settings { get; set; }

    [JsonPropertyName("windows")]
    public JsonElement? Windows { get; set; }

    [JsonPropertyName("apps")]
    public Dictionary<string, WorkspaceApp> Apps { get; set; } = new Dictionary<string, WorkspaceApp>();

    // The data of app_get_workspaces: {"workspaces": [...]}
    public static List<Workspace> GetWorkspaces(JsonElement data)
    {
        // GetProperty throws if data has no "workspaces" property.
        return JsonSerializer.Deserialize<List<Workspace>>(data.GetProperty("workspaces").GetRawText());
    }
}

public class WorkspaceApp
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    // The app's window entries: [{"id", "props"}]
    [JsonPropertyName("settings")]
    public JsonElement? Settings { get; set; }
}
