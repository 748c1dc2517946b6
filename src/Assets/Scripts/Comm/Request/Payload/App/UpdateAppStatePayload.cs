/// <summary>
/// Params for an app's state update: app and workspace ids, window position, settings and a
/// trace-context traceparent value.
/// </summary>
public class UpdateAppStatePayload
{
    public UpdateAppState App { get; set; }
}

public class UpdateAppState
{
    public string Id { get; set; }
    public string WorkspaceId { get; set; }
    public float[] WindowPosition { get; set; }
    public object[] Settings { get; set; }
    public string Traceparent { get; set; }
}
