using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Reads and writes the theme colours, sensitivity, inversion and tutorial window of the first
/// workspace in initHttp.workspaces.
/// </summary>
public class LoadWorkspaceController : MonoBehaviour
{
    private PersistencyManager persistencyManager;
    private InitHttp initHttp;

    public void Start()
    {
        persistencyManager = GetComponent<PersistencyManager>();
        initHttp = FindFirstObjectByType<InitHttp>();
    }

    /// <summary>
    /// Always targets workspaces[0]. A null or empty list throws, and the error is only logged.
    /// </summary>
    public async Task UpdateWorkspaceWindows(bool isDefaultSettings = false)
    {
        try
        {
            var workspace = initHttp.workspaces[0];

            var sensitivity = persistencyManager.gameManager.homebarController.sensitivityController.sensitivity;
            var invertXYZ = persistencyManager.gameManager.homebarController.sensitivityController.invertXYZ;
            // Each colour is saved as "#RRGGBB" with alpha dropped. TryParseHtmlString in
            // LoadWorkspaceSettings reads that format back.
            var color = RenderSettings.skybox.GetColor("_GroundColor");
            var horizonColor = RenderSettings.skybox.GetColor("_HorizonColor");
            var skyColor = RenderSettings.skybox.GetColor("_SkyColor");

            object settings = new[]
            {
                new
                {
                    invert_xyz = new[] { invertXYZ.Item1, invertXYZ.Item2, invertXYZ.Item3 },
                    sensitivity = new[] { sensitivity.Item1, sensitivity.Item2, sensitivity.Item3 },
                    ground = "#" + ColorUtility.ToHtmlStringRGB(color),
                    horizon = "#" + ColorUtility.ToHtmlStringRGB(horizonColor),
                    sky = "#" + ColorUtility.ToHtmlStringRGB(skyColor),
                }
            };

            // Defaults reset inversion and sensitivity (50 per axis) but keep the current skybox
            // colours.
            if (isDefaultSettings)
                settings = new[]
                {
                    new
                    {
                        invert_xyz = new[] { false, false, false },
                        sensitivity = new[] { 50f, 50f, 50f },
                        ground = "#" + ColorUtility.ToHtmlStringRGB(color),
                        horizon = "#" + ColorUtility.ToHtmlStringRGB(horizonColor),
                        sky = "#" + ColorUtility.ToHtmlStringRGB(skyColor),
                    }
                };

            // Prefers the tutorial window restored at load and falls back to tutorialWindow.
            var windowEntity = persistencyManager.gameManager.instantiateWindowController
                .loadedTutorialWindow != null
                ? persistencyManager.gameManager.instantiateWindowController.loadedTutorialWindow
                : persistencyManager.gameManager.instantiateWindowController.tutorialWindow;
            var windows = persistencyManager.saveWindowController.UpdateProps(windowEntity,
                workspace, initHttp.workspaces[0].Id,
                isInstantiated: false, isDeleted: false,
                0);

            var updateWorkspacePayload = new UpdateWorkspacePayload()
            {
                Workspace = new UpdateWorkspace()
                {
                    Id = workspace.Id,
                    Name = workspace.Name,
                    Settings = settings,
                    Windows = windows,
                }
            };
            
            // The payload is logged only after the request completes. If the request throws, only
            // the error is logged.
            await initHttp.httpRequestNode.SendJsonRpcRequestAsync("app_update_workspace", updateWorkspacePayload);
            Debug.Log("app_update_workspace: " + JsonSerializer.Serialize(updateWorkspacePayload));
        }
        catch (Exception ex)
        {
            Debug.LogError("UpdateWorkspaceWindows: " + ex.Message);
        }
    }


    /// <summary>
    /// Applies the saved settings of workspaces[0]. When there are no settings, an update is queued
    /// instead.
    /// </summary>
    public async Task LoadWorkspaceSettings()
    {
        try
        {
            var workspace = initHttp.workspaces[0];
            if (workspace.Settings != null)
            {
                // White is used for any colour that no entry supplies in a parseable form.
                Color defaultGround = Color.white;
                Color defaultHorizon = Color.white;
                Color defaultSky = Color.white;
                var settings = workspace.Settings.Value;
                if (settings.ValueKind == JsonValueKind.Array)
                {
                    var sController =
                        persistencyManager.gameManager.homebarController.sensitivityController;
                    // Every entry is applied in turn, so the last entry's sensitivity and
                    // inversion win. A later colour replaces an earlier one only if it parses.
                    foreach (var configSetting in settings.EnumerateArray())
                    {
                        var invertXYZ = configSetting.GetProperty("invert_xyz");
                        var sensitivity = configSetting.GetProperty("sensitivity");

                        JsonElement ground = configSetting.GetProperty("ground");
                        JsonElement horizon = configSetting.GetProperty("horizon");
                        JsonElement sky = configSetting.GetProperty("sky");
                        if (ColorUtility.TryParseHtmlString(ground.GetString(), out Color groundColor))
                        {
                            defaultGround = groundColor;
                        }
                        if (ColorUtility.TryParseHtmlString(horizon.GetString(), out Color horizonColor))
                        {
                            defaultHorizon = horizonColor;
                        }
                        if (ColorUtility.TryParseHtmlString(sky.GetString(), out Color skyColor))
                        {
                            defaultSky = skyColor;
                        }

                        // Both arrays need three entries. A non-bool or non-number value throws
                        // and aborts the whole load.
                        var invertValues = new Tuple<bool, bool, bool>(invertXYZ[0].GetBoolean(), invertXYZ[1].GetBoolean(),
                            invertXYZ[2].GetBoolean());
                        var sensitivityValues = new Tuple<float, float, float>(sensitivity[0].GetSingle(),
                            sensitivity[1].GetSingle(),
                            sensitivity[2].GetSingle());

                        sController.sensitivity = sensitivityValues;
                        sController.invertXYZ = invertValues;
                        sController.SetUiLoadedValues();
                    }

                    // Runs only for an array. An empty array therefore sets all three colours to
                    // white.
                    SetThemeEnvironment(defaultGround, defaultHorizon, defaultSky);
                }
            }
            else
            {
                await persistencyManager.queueHttpController.QueueUpdateWorkspace(true);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("LoadWorkspaceSettings: " + ex.Message);
        }
    }

    /// <summary>
    /// The order ground, horizon, sky fixes indices 0, 1 and 2 in the theme picker and button
    /// arrays.
    /// </summary>
    private void SetThemeEnvironment(Color groundColor, Color horizonColor, Color skyColor)
    {
        Debug.Log($"SetThemeEnvironment: {groundColor}, {horizonColor}, {skyColor}");
        
        RenderSettings.skybox.SetColor("_GroundColor", groundColor);
        RenderSettings.skybox.SetColor("_HorizonColor", horizonColor);
        RenderSettings.skybox.SetColor("_SkyColor", skyColor);
        
        Color[] colors = new Color[] {
            groundColor,
            horizonColor,
            skyColor
        };
        
        for (var i = 0; i < colors.Length; i++)
        {
            SetThemeUi(i, colors[i]);
        }
    }
    
    /// <summary>
    /// index must be valid for both colorPicker and buttons.
    /// </summary>
    private void SetThemeUi(int index, Color color)
    {
        Debug.Log($"SetThemeUi: {index}, {color}");
        ThemesController themesController = persistencyManager.gameManager.homebarController.themesController;
        themesController.colorPicker[index].GetComponent<FlexibleColorPicker>().startingColor = color;
        themesController.buttons[index].GetComponent<CategoryThemeController>().colorContainer.color = color;
    }
}
