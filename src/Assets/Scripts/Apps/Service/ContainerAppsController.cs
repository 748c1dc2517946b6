/*
 * Gathers the child launcher buttons at Awake; SetButtons then copies app data onto every button
 * whose GameObject name occurs within the app name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ContainerAppsController : MonoBehaviour
{
    public GameManager gameManager;
    public List<ButtonAppsEntity> buttons;

    private void Awake()
    {
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        buttons = GetComponentsInChildren<ButtonAppsEntity>().ToList();
    }

    public void SetButtons(string appId, string appName, string appUrl)
    {
        Debug.Log($"Setting button for App Name: {appName} with App ID: {appId}");

        foreach (var button in buttons)
        {
            // This is a case-sensitive substring test, so a button named "Chat" also matches "Team
            // Chat", and one app can fill several buttons.
            if (appName.Contains(button.name))
            {
                button.appId = appId;
                button.appName = appName;
                button.url = appUrl;
            }
        }
    }
}
