namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Implemented by each settings page so the dialog can ask about pending edits before saving,
/// discarding or switching pages.
/// </summary>
public interface ISettingsWidget
{
    /// <summary>
    /// Checked before a page change to decide whether to prompt for save or discard.
    /// </summary>
    public bool HasUnsavedChanges { get; }

    /// <summary>
    /// Saves any pending changes. Used when either the Save button is clicked, or when a page change is triggered by other actions (such as clicking on the main brain menu).
    /// </summary>
    /// <returns>true if processing should continue, false if it should stop and not proceed</returns>
    public Task<bool> HandleSaveChangesAsync();

    /// <summary>
    /// Handles the case for when the user decides not to save their changes (e.g. rejecting them).
    /// </summary>
    public Task HandleDiscardChangesAsync();
}
