/*
 * Request params that name an app to start and the workspace it starts in.
 */
namespace Comm.Request.Payload.App
{
    public class StartAppPayload
    {
        public StartApp App { get; set; }
    }

    public class StartApp
    {
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
    }
}
