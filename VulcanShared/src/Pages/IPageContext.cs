using Microsoft.AspNetCore.Components;
using VulcanShared.Controls.Dialogs;

namespace VulcanShared.Pages;

/// <summary>
/// A top-level window context for rendering the root Razor component page
/// </summary>
public interface IPageContext
{
    /// <summary>
    /// This field is here to help migrating all instances of GeneralBrainDialogs out of Brain.razor
    /// so that in the future, we can move all uses of GeneralBrainDialogs to the PageContainer itself.
    /// But in the short-term we will stick with use of GeneralBrainDialogs inside of each page (e.g. Brain.razor),
    /// and this is still in place for now.
    /// </summary>
    public GeneralBrainDialogs GeneralBrainDialogs { get;}

    /// <summary>
    /// This field is here to help migrating all instances of ActiveBrainDialogs out of Brain.razor
    /// so that in the future, we can move all uses of ActiveBrainDialogs to the PageContainer itself.
    /// But in the short-term we will stick with use of ActiveBrainDialogs inside of each page (e.g. Brain.razor),
    /// and this is still in place for now.
    /// </summary>
    public ActiveBrainDialogs ActiveBrainDialogs { get; }

    /// <summary>
    /// Gets the root Razor component for the page
    /// </summary>
    public PageContainer PageContainer { get; }

    /// <summary>
    /// Same callback as on IInteractionContext, so a page can forward brain navigation without
    /// knowing the concrete view.
    /// </summary>
    public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
}
