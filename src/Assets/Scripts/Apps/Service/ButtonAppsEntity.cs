/*
 * Launcher button for one app. Awake wires the click and finds the parent container; the appId,
 * appName and url fields are filled by ContainerAppsController.SetButtons before a click opens a
 * new window in the current workspace.
 */
using System;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;

public class ButtonAppsEntity : MonoBehaviour
{
    public string appId;
    public string appName;
    public string url;
    public Button button;

    public ContainerAppsController containerAppsController;

    private void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);

        containerAppsController = GetComponentInParent<ContainerAppsController>();
    }

    // Open the app in a new window
    public void OnClick()
    {
        // URLs containing "localhost:4004" open at scale 3, all others at 1.
        Vector3 size = url.Contains("localhost:4004") ? new Vector3(3f, 3f, 3f) : new Vector3(1f, 1f, 1f);
        containerAppsController.gameManager.instantiateWindowController.InstantiateApp(
            containerAppsController.gameManager.workspaceController.currentWorkspace.workspaceId,
            System.Guid.NewGuid().ToString(),
            appId,
            "",
            appName,
            url,
            size: size
        );
    }
}
