using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Runs persistence requests one at a time, in the order they were queued, so saves and workspace
/// calls never overlap.
/// </summary>
public class QueueHttpController : MonoBehaviour
{
    private readonly Queue<Func<Task>> _requestQueue = new Queue<Func<Task>>();
    private PersistencyManager persistencyManager;
    public InitHttp initHttp;
    public bool _isProcessing = false; // Flag to check if the queue is being processed

    private void Awake()
    {
        persistencyManager = GetComponent<PersistencyManager>();
        initHttp = FindFirstObjectByType<InitHttp>();
    }

    /// <summary>
    /// Queue the save request to be processed
    /// </summary>
    /// <param name="windowEntity">The window entity</param>
    /// <param name="isInstantiated">Whether the window is instantiated</param>
    /// <param name="isDeleted">Whether the window is deleted</param>
    /// <param name="workspaceId">The workspace id</param>
    public async Task QueueSaveRequest(WindowEntity windowEntity, bool isInstantiated = true, bool isDeleted = false, string workspaceId = "", int forceWorkspaceId = -1)
    {
        // Until workspaces are loaded the save is dropped, but anything already queued is still
        // drained.
        if (persistencyManager.gameManager.initHttp.workspaces != null)
        {
            // The workspace id is read from the current workspace when the request runs, not when
            // it is queued.
            _requestQueue.Enqueue(async () => await persistencyManager.saveWindowController.UpdateApp(windowEntity, isInstantiated, persistencyManager.gameManager.workspaceController.currentWorkspace.workspaceId, isDeleted, forceWorkspaceId));
        }

        // Only the first caller drives the loop. A caller arriving while it runs only enqueues, so
        // its returned task completes before its own request has run.
        if (!_isProcessing)
        {
            await ProcessQueue();
        }
    }

    /// <summary>
    /// Queue the update workspace request to be processed
    /// </summary>
    public async void QueueUpdateWorkspaceRequest()
    {
        // Being async void, this cannot be awaited and its exceptions are not returned to the
        // caller.
        await QueueUpdateWorkspace(false);
    }

    /// <summary>
    /// Queue the update workspace request to be processed
    /// </summary>
    /// <param name="isDefaultSettings">Whether the default settings should be used</param>
    public async Task QueueUpdateWorkspace(bool isDefaultSettings = false)
    {
        if (persistencyManager.gameManager.initHttp.workspaces != null)
        {
            _requestQueue.Enqueue(async () => await persistencyManager.loadWorkspaceController.UpdateWorkspaceWindows(isDefaultSettings));
        }

        if (!_isProcessing)
        {
            await ProcessQueue();
        }
    }

    // Queue the get workspace request to be processed
    public async Task QueueGetWorkspaceRequest()
    {
        Debug.LogError("Queued Get Workspace Request");
        // Passes false for isInitHttp, so the trace is tagged as a fetch made outside startup.
        _requestQueue.Enqueue(async () => await TelemetryHelper.GetAllWorkspace(initHttp.ExecuteGetAllWorkspaceAsync, false));
        if (!_isProcessing)
        {
            await ProcessQueue();
        }
    }

    /// <summary>
    /// Queue the create workspace request to be processed
    /// </summary>
    /// <param name="windowEntity">The window entity</param>
    public async Task QueueCreateWorkspace(WindowEntity windowEntity)
    {
        _requestQueue.Enqueue(async () => await persistencyManager.createWorkspaceController.CreateWorkspace(windowEntity));
        if (!_isProcessing)
        {
            await ProcessQueue();
        }
    }

    /// <summary>
    /// Queue the delete workspace request to be processed
    /// </summary>
    /// <param name="windowEntity">The window entity</param>
    public async Task QueueDeleteWorkspaceRequest(WindowEntity windowEntity)
    {
        _requestQueue.Enqueue(async () => await persistencyManager.deleteWorkspaceController.DeleteWorkspace(windowEntity));
        if (!_isProcessing)
        {
            await ProcessQueue();
        }
    }

    /// <summary>
    /// Process the queue
    /// </summary>
    /// <returns></returns>
    private async Task ProcessQueue()
    {
        // Requests enqueued while an await below is pending are picked up by this same loop.
        _isProcessing = true;
        while (_requestQueue.Count > 0)
        {
            var request = _requestQueue.Dequeue();
            await request(); // Await the task queue
        }
        _isProcessing = false;
    }
}
