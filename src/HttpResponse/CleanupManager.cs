/*
 * Holds off application quit until the app store has been asked to stop all apps. The first quit
 * attempt is refused and starts CleanupResources. That method sets isExiting, sends
 * app_stop_all_apps through HttpRequestNode, waits quitDelay seconds and calls Application.Quit
 * again. The second attempt passes because isExiting is now true.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public class CleanupManager : MonoBehaviour
{
    [SerializeField]
    private HttpRequestNode httpRequestNode;

    private float quitDelay = 1.5f;

    private bool isExiting = false;

    private void Start()
    {
        httpRequestNode = GetComponent<HttpRequestNode>();
    }

    private void OnEnable()
    {
        Application.wantsToQuit += OnWantsToQuit;
    }

    private void OnDisable()
    {
        Application.wantsToQuit -= OnWantsToQuit;
    }

    private bool OnWantsToQuit()
    {
        if (!isExiting)
        {
            CleanupResources();
            // Returning false cancels this quit request.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs as async void, with no caller to observe failures, so every exception is caught and
    /// logged here.
    /// </summary>
    private async void CleanupResources()
    {
        try
        {
            if (!isExiting)
            {
                isExiting = true;

                var httpRequestParams = new { request = new { traceparent = Guid.NewGuid().ToString() } };

                Debug.Log("Cleaning up resources before shutdown...");

                // Asking appstore to close all the apps before quit.
                try
                {
                    // A failed request is logged and the shutdown still goes ahead.
                    await httpRequestNode.SendJsonRpcRequestAsync(
                        "app_stop_all_apps",
                        httpRequestParams
                    );
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error during cleanup request: {e}");
                }

                // Wait a small delay to allow for asynchronous cleanup tasks.
                await Task.Delay(TimeSpan.FromSeconds(quitDelay));

                Debug.Log("Quitting application after cleanup.");

                Application.Quit();

            }

        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);

        }
    }
}
