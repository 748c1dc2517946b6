/// <summary>
/// Which pointing device the input is set for: mouse or trackpad.
/// </summary>
public enum InputState
{
    Mouse,
    Trackpad
}
