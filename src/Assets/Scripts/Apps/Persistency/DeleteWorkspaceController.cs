using System;
using System.Threading.Tasks;
using UnityEngine;

public class DeleteWorkspaceController : MonoBehaviour
{
    private PersistencyManager persistencyManager;

    private void Awake()
    {
        persistencyManager = GetComponent<PersistencyManager>();
    }

    // Deletes the nested workspace of a portal window on the server; the save of the portal that follows fetches the workspaces again
    public async Task DeleteWorkspace(WindowEntity windowEntity)
    {
        // Any failure, including a null portal or workspace on the window, is only logged. The
        // returned task still completes normally, so callers cannot tell the delete failed.
        try
        {
            var payload = new
            {
                workspace = new
                {
                    id = windowEntity.portalEntity.workspaceEntity.workspaceId
                }
            };

            await persistencyManager.gameManager.initHttp.httpRequestNode.SendJsonRpcRequestAsync("app_delete_workspace", payload);
        }
        catch (Exception ex)
        {
            Debug.LogError("DeleteWorkspace: " + ex.Message);
        }
    }
}
