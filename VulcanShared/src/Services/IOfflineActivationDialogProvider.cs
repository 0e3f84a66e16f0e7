namespace VulcanShared.Services;

/// <summary>
/// Interface for providing offline activation dialog
/// </summary>
public interface IOfflineActivationDialogProvider
{
    /// <summary>
    /// Show the offline activation dialog
    /// </summary>
    void ShowOfflineActivationDialog();
}
