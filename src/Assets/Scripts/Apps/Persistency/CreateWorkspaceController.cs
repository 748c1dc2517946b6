using System;
using System.Threading.Tasks;
using UnityEngine;

public class CreateWorkspaceController : MonoBehaviour
{
    private PersistencyManager persistencyManager;

    private void Awake()
    {
        persistencyManager = GetComponent<PersistencyManager>();
    }

    // Creates the nested workspace of a portal window on the server; the save of the portal that follows fetches the workspaces again
    public async Task CreateWorkspace(WindowEntity windowEntity)
    {
        // Any failure, including a null portal or workspace on the window, is only logged. The
        // returned task still completes normally, so callers cannot tell the create failed.
        try
        {
            // The window title becomes the new workspace's name.
            var payload = new
            {
                workspace = new
                {
                    id = windowEntity.portalEntity.workspaceEntity.workspaceId,
                    name = windowEntity.windowSettings.title
                }
            };

            await persistencyManager.gameManager.initHttp.httpRequestNode.SendJsonRpcRequestAsync("app_create_workspace", payload);
        }
        catch (Exception ex)
        {
            Debug.LogError("CreateWorkspace: " + ex.Message);
        }
    }
}
