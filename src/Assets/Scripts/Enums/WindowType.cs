/// <summary>
/// Whether a window hosts an app or is a portal to a nested workspace.
/// </summary>
public enum WindowType
{
    App,
    Portal
}
