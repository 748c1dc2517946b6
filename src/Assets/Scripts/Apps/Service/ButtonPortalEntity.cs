/*
 * Launcher button for a portal. SetButtonProperty stores the id and name, and each click opens a
 * portal window under a newly generated guid.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class ButtonPortalEntity : MonoBehaviour
{
    public string portalId;
    public string portalName;
    public Button button;


    public GameManager gameManager;

    private void Awake()
    {
        gameManager = FindFirstObjectByType<GameManager>();
        button = GetComponent<Button>();
        button.onClick.AddListener(async () => await OnClick());
    }

    // Open the portal in a new window
    public async Task OnClick()
    {
        await gameManager.instantiateWindowController.InstantiatePortalWindow(System.Guid.NewGuid().ToString(), portalId, portalName);
    }

    /// <summary>
    /// The appId and appName arguments fill the portal fields.
    /// </summary>
    internal void SetButtonProperty(string appId, string appName)
    {
        this.portalId = appId;
        this.portalName = appName;
    }
}
