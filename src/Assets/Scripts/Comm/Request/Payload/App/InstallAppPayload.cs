/*
 * Request params that name the app to install by its id.
 */
namespace Comm.Request.Payload.App
{
    public class InstallAppPayload
    {
        public InstallApp App { get; set; }
    }

    public class InstallApp
    {
        public string Id { get; set; }
    }
}
