/*
 * Params for fetching a workspace; the inner workspace object carries no fields.
 */
namespace Comm.Request.Payload.Workspace
{
    public class GetWorkspacePayload
    {
        public GetWorkspace Workspace { get; set; }
    }

    public class GetWorkspace
    {
    }
}
