/*
 * Looks up workspaces by id. GetWorkspace returns the first data object with a matching Id, or
 * null if none matches. GetPrevCurWorkspace returns the workspace entity of the first portal whose
 * workspace has that id and falls back to the main workspace entity.
 */
using System.Collections.Generic;

public static class GetWorkspaceEntity
{ 
    public static Workspace GetWorkspace(string workspaceId, List<Workspace> workspaces)
    {
        foreach (Workspace ws in workspaces)
        {
            if (ws.Id == workspaceId)
            {
                return ws;
            }
        }
        return null;
    }

    public static WorkspaceEntity GetPrevCurWorkspace(string workspaceId, List<PortalEntity> portalEntities, WorkspaceEntity mainWorkspaceEntity)
    {
        foreach (PortalEntity portal in portalEntities)
        {
            if (portal.workspaceEntity.workspaceId == workspaceId)
            {
                return portal.workspaceEntity;
            }
        }
        return mainWorkspaceEntity;
    }
}
