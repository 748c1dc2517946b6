/*
 * Drives the splash screen's progress bar and texts. The Update* methods only queue actions, and
 * Update runs them on Unity's main thread, so they can be called from other threads, with a lock
 * guarding the shared queue. Installation-state changes arrive through an event raised by
 * UpdateAppInstallationStates and handled by a queued action, which resets the screen once an app
 * is installed or updated. TrackLoadingProgress is a coroutine that reports time-based progress
 * and the title of the current window.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using TMPro;
using System.Net.WebSockets;
using System.Threading.Tasks;

public class SplashScreenController : MonoBehaviour
{
    public ProgressBar progressBar;
    public TextMeshProUGUI percentageText;
    public TextMeshProUGUI loadingText;
    public TextMeshProUGUI versionText;
    public TextMeshProUGUI deviceText;
    public GameManager gameManager;
    public AppInstallationStates appInstallationStates;
    /// <summary>
    /// Shared between threads; every access is made under a lock on this queue.
    /// </summary>
    private Queue<Action> mainThreadActions = new Queue<Action>();

    public event Action<AppInstallationStates> OnAppInstallationStatesChanged;

    public void Start()
    {
        OnAppInstallationStatesChanged += HandleOnAppInstallationStatesChanged;
        gameManager = GameObject.FindWithTag("GameManager").GetComponent<GameManager>();
        deviceText.text = SystemInfo.deviceUniqueIdentifier ?? "";
    }

    public void ResetSplashScreen()
    {
        Debug.Log("Resetting Splash Screen");
        UpdateLoadingText("");
        UpdateProgress(0);
        UpdateVersionText("");
    }

    private void UpdateAppInstallationStates(AppInstallationStates appInstallationStates)
    {
        OnAppInstallationStatesChanged?.Invoke(appInstallationStates);
    }

    public void HandleOnAppInstallationStatesChanged(AppInstallationStates appInstallationStates)
    {
        // The async lambda runs as an async void Action, so Update moves on at the first await.
        // For Completed, the log waits 250 ms; only Installed or Updated reset the screen.
        QueueMainThreadAction(async () =>
        {

            this.appInstallationStates = appInstallationStates;

            if (this.appInstallationStates == AppInstallationStates.Completed)
            {
                await Task.Delay(250);
            }

            Debug.Log($"App Installation State Changed: {appInstallationStates} {gameManager.initHttp.currentApp}");
            if (this.appInstallationStates == AppInstallationStates.Installed || this.appInstallationStates == AppInstallationStates.Updated)
            {
                // This runs inside Update's drain while it holds the lock. Because lock is
                // reentrant on the same thread, the three actions queued by the reset are taken by
                // the same while loop in this frame.
                ResetSplashScreen();
            }
        });
    }

    public void UpdateProgress(float progress)
    {
        QueueMainThreadAction(() =>
        {
            progressBar.SetProgress(progress);
            // F2 formats 42.5 as "42.50%"; a progress of 0 clears the text instead.
            percentageText.text = $"{progress:F2}%";

            if (progress == 0)
            {
                percentageText.text = "";
            }
        });
    }

    public void UpdateLoadingText(string text)
    {
        QueueMainThreadAction(() =>
        {
            loadingText.text = text;
        });
    }

    public void UpdateVersionText(string version)
    {
        QueueMainThreadAction(() =>
        {
            versionText.text = version;
        });
    }

    /// <summary>
    /// Total time is the title count times timePerWindow. Each frame adds deltaTime and reports the
    /// clamped fraction and the title at floor(elapsed / timePerWindow), capped at the last index.
    /// Example: 3 titles at 2 s each give 6 s, and at 4.5 s it reports 0.75 with title 2. The loop
    /// ends with a final 1 and the last title; an empty list throws there.
    /// </summary>
    public IEnumerator TrackLoadingProgress(List<string> windowTitles, float timePerWindow, Action<float, string> onProgress)
    {
        int totalWindows = windowTitles.Count;
        float totalTime = totalWindows * timePerWindow;
        float elapsedTime = 0f;

        int currentIndex = 0;

        while (elapsedTime < totalTime)
        {
            elapsedTime += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsedTime / totalTime);
            int nextIndex = Mathf.Min((int)(elapsedTime / timePerWindow), totalWindows - 1);

            if (nextIndex != currentIndex)
            {
                currentIndex = nextIndex;
            }

            string currentWindow = windowTitles[currentIndex];
            onProgress?.Invoke(progress, currentWindow);

            // Wait one frame before advancing.
            yield return null;
        }

        onProgress?.Invoke(1f, windowTitles[^1]);
    }

    private void QueueMainThreadAction(Action action)
    {
        lock (mainThreadActions)
        {
            mainThreadActions.Enqueue(action);
        }
    }

    /// <summary>
    /// Each frame runs every queued action; null entries are skipped.
    /// </summary>
    void Update()
    {
        lock (mainThreadActions)
        {
            while (mainThreadActions.Count > 0)
            {
                mainThreadActions.Dequeue()?.Invoke();
            }
        }
    }
}
