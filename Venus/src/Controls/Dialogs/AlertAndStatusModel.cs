namespace Venus.Controls.Dialogs;

/// <summary>
/// One queued alert (message, title, buttons and the action per button) and the status message
/// shown with it by AlertAndStatusDialog.
/// </summary>
public class AlertAndStatusModel
{
    public Guid Id { get; } = Guid.NewGuid();
    public string PendingAlert { get; set; }
    public string AlertTitle { get; set; }
    public string[] Buttons { get; set; }
    /// <summary>
    /// Matched to Buttons by position; a null entry only closes the alert.
    /// </summary>
    public Func<Task>[] Actions { get; set; }
    public bool AllowHtml { get; set; }
    public string StatusMessage { get; set; }
}
