/// <summary>
/// Display states of a window's control buttons: default, hovered or selected.
/// </summary>
public enum ControlWindowState
{
    Default,
    Hovered,
    Selected
}
