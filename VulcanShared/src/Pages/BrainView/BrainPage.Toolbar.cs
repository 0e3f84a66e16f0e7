namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The page's toolbar menus (IInteractionContext): opened and closed through the brain toolbar.
/// </summary>
public partial class BrainPage
{
    public void ShowTagsMenu() => BrainToolbar?.ShowTagsMenu();

    public void ShowTypesMenu() => BrainToolbar?.ShowTypesMenu();

    public void ShowPinsMenu() => BrainToolbar?.ShowPinsMenu();

    public void ShowSelectionMenu() => BrainToolbar?.ShowSelectionMenu();

    /// <summary>Closes the toolbar's open menus and popups.</summary>
    public void ClosePopups()
    {
        _tagsMenu?.Close();
        BrainToolbar?.ClosePopups();
    }
}
