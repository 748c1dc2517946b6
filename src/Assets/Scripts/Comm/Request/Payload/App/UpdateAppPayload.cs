/*
 * Request params that name the app to update by its id.
 */
namespace Comm.Request.Payload.App
{
    public class UpdateAppPayload
    {
        public UpdateApp App { get; set; }
    }

    public class UpdateApp
    {
        public string Id { get; set; }
    }
}
