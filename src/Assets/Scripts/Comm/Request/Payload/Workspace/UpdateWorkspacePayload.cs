/// <summary>
/// Params for updating a workspace: its id, name, untyped settings and window entries.
/// </summary>
public class UpdateWorkspacePayload
{
    public UpdateWorkspace Workspace { get; set; }
}

public class UpdateWorkspace
{
    public string Id { get; set; }
    public string Name { get; set; }
    public object Settings { get; set; }
    public object[] Windows { get; set; }
}
