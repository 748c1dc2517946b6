/*
 * Tracks the current workspace and walks the tree of portals that starts at the main workspace.
 * FindPortals yields portals depth-first, descending into each portal's nested workspace.
 * SetPreviousWorkspace uses the walk to reset each portal's previous workspace, and
 * WorkspaceChanged uses it to refresh every portal camera.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorkspaceController : MonoBehaviour
{
    public WorkspaceEntity currentWorkspace;

    private GameManager gameManager;

    private void Awake()
    {
        gameManager = GetComponent<GameManager>();
    }

    // Each portal goes back to the workspace that holds it.
    public void SetPreviousWorkspace()
    {
        foreach (PortalEntity portalEntity in FindPortals(gameManager.instantiateWindowController.mainWorkspace))
        {
            // The holder is the parent transform, because CreateWindow instantiates each portal
            // under its workspace.
            portalEntity.previousWorkspace = portalEntity.transform.parent.GetComponent<WorkspaceEntity>();
        }
    }

    public void WorkspaceChanged(WorkspaceEntity workspaceEntity, bool isInitialization)
    {
        currentWorkspace = workspaceEntity;
        Debug.Log($"Current workspace: {workspaceEntity.name} {workspaceEntity.workspaceId}");

        foreach (PortalEntity portalEntity in FindPortals(gameManager.instantiateWindowController.mainWorkspace))
        {
            portalEntity.portalCamera.SetPortalParallax();
        }
    }

    private static IEnumerable<PortalEntity> FindPortals(WorkspaceEntity workspaceEntity)
    {
        // Iterates over a copy and skips destroyed portals that have not been pruned yet.
        foreach (PortalEntity portalEntity in workspaceEntity.portalEntities.ToArray())
        {
            if (portalEntity == null) continue;
            yield return portalEntity;
            // Recurses into the nested workspace right after yielding its portal, giving a
            // depth-first order.
            foreach (PortalEntity nested in FindPortals(portalEntity.workspaceEntity))
            {
                yield return nested;
            }
        }
    }
}
