/*
 * Provides one shared settings object, loaded from a per-user config.json and written back on
 * demand. The static instance is built once during type initialization. Its constructor copies the
 * bundled Config/config text asset to the user's profile under appstore/AppStorage when no file
 * exists there, then deserializes that file into Config. Getters read the loaded Config, and the
 * URL getters substitute the Environment value for {env}. If loading fails, the error is only
 * logged and _config stays null, so GetConfig returns null and the other getters throw
 * NullReferenceException.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

public class Configuration
{
    private static readonly Configuration _instance = new Configuration();
    private Config _config;

    public static Configuration Instance
    {
        get { return _instance; }
    }

    private Configuration()
    {
        LoadConfig();
    }

    private void LoadConfig()
    {
        try
        {
            string overridePath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.UserProfile
                ),
                "appstore",
                "AppStorage",
                "config.json"
            );

            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(overridePath)
            );

            // An existing user file wins, and the bundled defaults are copied only once. Later
            // changes to the bundled asset therefore do not reach a file that was already written.
            if (!System.IO.File.Exists(overridePath))
            {
                var baseConfigText = Resources.Load<TextAsset>(
                    "Config/config"
                );
                if (baseConfigText != null)
                {
                    System.IO.File.WriteAllText(overridePath, baseConfigText.text);
                    Debug.Log($"Created default config at: {overridePath}");
                }
                else
                {
                    Debug.LogWarning(
                        "Default config.json not found in Resources/Config/"
                    );
                }
            }

            // Checked again because the copy above is skipped when the bundled asset is missing.
            if (System.IO.File.Exists(overridePath))
            {
                string jsonText = System.IO.File.ReadAllText(
                    overridePath
                );
                // Keys are matched by the JsonPropertyName attributes on Config. Keys absent from
                // the file leave their properties null or at their defaults.
                _config = JsonSerializer.Deserialize<Config>(jsonText);
            }
            else
            {
                Debug.LogWarning(
                    $"Config file not found at: {overridePath}"
                );
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Failed to load config: {e.Message}");
        }
    }

    public Config GetConfig()
    {
        return _config;
    }

    public string GetReleaseUrl()
    {
        // Every {env} is replaced; for example, a ReleaseUrl of releases/{env}/latest with
        // Environment staging becomes releases/staging/latest.
        return _config.ReleaseUrl.Replace("{env}", _config.Environment);
    }

    public Environment GetEnvironment()
    {
        // Throws ArgumentException when the string matches no Environment member.
        return EnumHelper.ParseEnvironment(_config.Environment);
    }

    public string GetDatabaseReleaseUrl()
    {
        return _config.DatabaseReleaseUrl.Replace("{env}", _config.Environment);
    }

    public string GetAppstoreReleaseUrl()
    {
        return _config.AppstoreReleaseUrl.Replace("{env}", _config.Environment);
    }

    public string GetAppVersion(string environment = null)
    {
        string env = environment ?? _config.Environment;

        // A null argument falls back to the configured environment, and an environment with no
        // entry yields null.
        if (_config.AppVersions.ContainsKey(env))
        {
            return _config.AppVersions[env];
        }
        return null;
    }

    public AnalyticsConfig GetAnalyticsConfig()
    {
        var analytics = _config.Analytics;
        // A missing analytics section yields a new disabled object that is not stored. A present
        // section without an enabled key stays enabled through the property default.
        if (analytics == null)
        {
            analytics = new AnalyticsConfig { Enabled = false };
        }
        return analytics;
    }

    public void SaveConfig()
    {
        try
        {
            string overridePath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.UserProfile
                ),
                "appstore",
                "AppStorage",
                "config.json"
            );
            string jsonText = JsonSerializer.Serialize(
                _config,
                new JsonSerializerOptions { WriteIndented = true }
            );
            System.IO.File.WriteAllText(overridePath, jsonText);
            Debug.Log($"Config file updated successfully at: {overridePath}");
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Failed to save config: {e.Message}");
        }
    }

    /// <summary>
    /// The new object is kept in memory even if writing it fails, since SaveConfig only logs
    /// errors.
    /// </summary>
    public void UpdateConfig(Config newConfig)
    {
        _config = newConfig;
        SaveConfig();
    }
}

public class Config
{
    [JsonPropertyName("appstore_api_url")]
    public string AppstoreApiUrl { get; set; }

    [JsonPropertyName("websocket_server_address")]
    public string WebSocketServerAddress { get; set; }

    [JsonPropertyName("environment")]
    public string Environment { get; set; }

    [JsonPropertyName("release_url")]
    public string ReleaseUrl { get; set; }

    [JsonPropertyName("database_release_url")]
    public string DatabaseReleaseUrl { get; set; }

    [JsonPropertyName("appstore_release_url")]
    public string AppstoreReleaseUrl { get; set; }

    [JsonPropertyName("app_versions")]
    public Dictionary<string, string> AppVersions { get; set; }

    [JsonPropertyName("appstore_version")]
    public string AppstoreVersion { get; set; }

    [JsonPropertyName("launcher_version")]
    public string LauncherVersion { get; set; }

    [JsonPropertyName("analytics")]
    public AnalyticsConfig Analytics { get; set; }
}

public class AnalyticsConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("posthog_api_key")]
    public string PosthogApiKey { get; set; }

    [JsonPropertyName("posthog_host")]
    public string PosthogHost { get; set; } = "https://app.posthog.com";
}
