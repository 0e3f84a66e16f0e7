/*
 * Forwards the request to show the offline activation dialog to the current container from the
 * locator, and does nothing when Current is null.
 */
namespace Deku.Services;

using VulcanShared.Services;

public class DekuOfflineActivationDialogProvider : IOfflineActivationDialogProvider
{
    private readonly IDekuContainerLocator _containerLocator;

    public DekuOfflineActivationDialogProvider(IDekuContainerLocator containerLocator)
    {
        _containerLocator = containerLocator;
    }

    public void ShowOfflineActivationDialog()
    {
        _containerLocator.Current?.ShowOfflineActivationDialog();
    }
}
