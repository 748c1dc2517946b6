/// <summary>
/// Holds fixed user-facing message strings for checking, downloading and installing updates,
/// including a confirmation prompt and failure texts. Because each value is const, it is copied
/// into the code that uses it at compile time, so a change takes effect only after those callers
/// are rebuilt.
/// </summary>
public class NotificationDescription
{
    public const string UP_TO_DATE = "Your app is up to date.";
    public const string DOWNLOADING_THE_APP = "Downloading the app";
    public const string NEW_VERSION_AVAILABLE = "New Version Available";
    public const string CHECKING_FOR_UPDATES = "Checking for updates";
    public const string UPDATE_AVAILABLE = "Update Available";
    public const string UPDATE_NOW = "Update Now";
    public const string UPDATE_PROMPT_TITLE =
        "An update is available. Do you want to download and install it now?\n\nThe application will close and restart after the update.";
    public const string LATEST_VERSION_FETCH_FAILED = "Failed to get latest version.";
    public const string FAILED_TO_DOWNLOAD = "Failed to download update.";
    public const string UPDATE_CANCELLED = "Update cancelled.";
    public const string FAILED_TO_DOWNLOAD_APPS = "Maximum retries reached and unable to connect to the server. Click Restart to try again.";
}
