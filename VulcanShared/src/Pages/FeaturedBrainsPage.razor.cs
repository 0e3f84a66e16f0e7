/*
 * Featured-brains page that serves as an IPageContext and passes navigation requests to its parent
 * through OnNavigateToBrain.
 */
namespace VulcanShared.Pages;

using WelreLio.Sys;
using Microsoft.AspNetCore.Components;
using Model;
using VulcanShared.Controls.Dialogs;

public partial class FeaturedBrainsPage: ComponentBase, IPageContext
{
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    #region Point back to parent
    private PageContainer _pageContainer;

    /// <summary>
    /// This page supplies neither dialog set, so both dialog properties return null for the
    /// context's consumers.
    /// </summary>
    public GeneralBrainDialogs? GeneralBrainDialogs => null;

    public ActiveBrainDialogs? ActiveBrainDialogs => null;

    public PageContainer PageContainer => _pageContainer;
    #endregion Point back to parent
}
