using System.Collections.Generic;
using UnityEngine;

// The parent of a workspace's windows and portals: the main one, or the nested one behind a portal.
public class WorkspaceEntity : MonoBehaviour
{
    public string workspaceId;
    public List<WindowEntity> windowEntities = new List<WindowEntity>();
    public List<PortalEntity> portalEntities = new List<PortalEntity>();
    public Vector3 lastCameraPosition;

    // The portal that leads into this workspace.
    public PortalEntity portalEntity;
}
