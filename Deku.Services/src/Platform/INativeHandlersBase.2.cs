/*
 * Exposes the base font size with a change callback, pending file, reminder and inspectable
 * requests, and a legacy data move.
 */
namespace Deku.Services.Platform;

public interface INativeHandlersBase
{
    double GetBaseFontSize();
    Action<double> BaseFontSizeAction { get; set; }
    string? PendingFileActivationRequest { get; set; }
    string? PendingReminderNavigationRequest { get; set; }
    string[]? PendingInspectableActivationRequest { get; set; }
    bool MoveLegacyData();
}
