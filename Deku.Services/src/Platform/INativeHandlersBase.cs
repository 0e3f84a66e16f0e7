namespace Deku.Services.Platform;

/// <summary>
/// Interface for native platform handler operations
/// </summary>
public interface INativeHandlersBase
{
    /// <summary>
    /// Gets the base font size from system settings
    /// </summary>
    double GetBaseFontSize();

    /// <summary>
    /// Action to handle base font size changes
    /// </summary>
    Action<double>? BaseFontSizeAction { get; set; }

    /// <summary>
    /// Stores a pending file activation URL (request or response summary).
    /// User interaction should clear this.
    /// </summary>
    string? PendingFileActivationRequest { get; set; }

    /// <summary>
    /// Stores a pending reminder navigation URL from a native notification tap.
    /// User interaction should clear this.
    /// </summary>
    string? PendingReminderNavigationRequest { get; set; }

    /// <summary>
    /// Stores a pending in-app inspectable activation (brainId, entity kind, entity id).
    /// User interaction should clear this.
    /// </summary>
    string[]? PendingInspectableActivationRequest { get; set; }

    /// <summary>
    /// Attempts to copy the legacy Deku app data folder to the new Tabula data folder.
    /// Returns true if move was successful, false if no data was found to move.
    /// </summary>
    bool MoveLegacyData();
}

/// <summary>
/// Null implementation of INativeHandlersBase for development and testing
/// </summary>
public class NullNativeHandlersBase : INativeHandlersBase
{
    /// <summary>
    /// Returns default font size of 14px
    /// </summary>
    public double GetBaseFontSize() => 14;

    /// <summary>
    /// No-op action
    /// </summary>
    public Action<double>? BaseFontSizeAction { get; set; }

    /// <summary>
    /// No-op property
    /// </summary>
    public string? PendingFileActivationRequest { get; set; }

    /// <summary>
    /// No-op property
    /// </summary>
    public string? PendingReminderNavigationRequest { get; set; }

    /// <summary>
    /// No-op property
    /// </summary>
    public string[]? PendingInspectableActivationRequest { get; set; }

    /// <summary>
    /// No-op method, returns false
    /// </summary>
    public bool MoveLegacyData() => false;
}
