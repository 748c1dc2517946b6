// In the order of the control window's buttons.
public enum ActionButton
{
    TrueToSize,
    FullScreen,
    Close
}
