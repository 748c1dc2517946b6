/// <summary>
/// Stages an app passes through, from ready through install or update and window initialization,
/// plus Failed.
/// </summary>
public enum AppInstallationStates
{
    Ready,
    Installing,
    Installed,
    Updating,
    Updated,
    Failed,
    InitializingPortfolio,
    InitializingWindow,
    Completed
}
