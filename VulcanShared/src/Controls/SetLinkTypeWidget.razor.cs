/*
 * Lets the user set, change or clear the link type on every link in Links through a menu control.
 * OnParametersSetAsync looks up TypeId in the brain context's link type tree and stores the match
 * in _linkType. Picking or creating a type calls SetLinkTypeAsync on the brain context for each
 * link, then hides the menu and raises OnLinkTypeChanged. OpenTypeMenu and HideMenu let a parent
 * drive the same menu.
 */
using Microsoft.AspNetCore.Components;
using Venus.Controls;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Client;
using VulcanShared.Control;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;

namespace VulcanShared.Controls;

public partial class SetLinkTypeWidget : IDisposable
{
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;

    [Parameter] public List<Link> Links { get; set; } = null!;
    [Parameter] public Guid? TypeId { get; set; } = null!;
    [Parameter] public string? DefaultLinkTypeLinkColorStyle { get; set; }
    [Parameter] public EventCallback OnLinkTypeChanged { get; set; }
    [Parameter] public EventCallback<bool> OnMenuToggledCallback { get; set; }
    
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    private MenuControl? _linkTypesMenuControl;
    private WelreLio.Core.Model.Link? _linkType;
    /// <summary>
    /// Resolved on each access from the cascading InteractionContext, so it follows whichever
    /// context is current.
    /// </summary>
    private BrainContext BrainContext => InteractionContext.BrainContext;
    protected override async Task OnParametersSetAsync()
    {
        // A null or empty TypeId clears _linkType; a null tree or an id missing from the tree also
        // leaves it null.
        if(TypeId is not null && TypeId != Guid.Empty)
        {
            var linkTypeTree = await BrainContext.GetLinkTypeTreeAsync();
            _linkType = linkTypeTree?.GetItems().FirstOrDefault(t => t.Id == TypeId);
        }
        else
        {
            _linkType = null;
        }
        
        await InvokeAsync(StateHasChanged);
    }

    private Task HandleLinkTypeControlClick(LinkControl.LinkClickedEventArgs args)
    {
        return Task.CompletedTask;
    }

    private async Task HandleNewLinkTypeCreated(Guid linkTypeId)
    {
        // Links are updated one by one. A ProUpgradeNoticeException shows the Pro-required message
        // and returns, so earlier links keep the new type, the menu stays open and
        // OnLinkTypeChanged is not raised.
        foreach (var link in Links)
        {
            try
            {
                await BrainContext.SetLinkTypeAsync(link.Id, linkTypeId);
            }
            catch(ProUpgradeNoticeException)
            {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
                return;
            }
        }

        _linkTypesMenuControl?.HideMenu();
        await OnLinkTypeChanged.InvokeAsync();
    }

    private async Task SetLinkTypeAsync(LinkControl.LinkClickedEventArgs args)
    {
        // The id of the clicked item in the menu is used as the link type id.
        var linkTypeId = args.LinkId;

        foreach (var link in Links)
        {
            try
            {
                await BrainContext.SetLinkTypeAsync(link.Id, linkTypeId);
            }
            catch(ProUpgradeNoticeException)
            {
                PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.TypesAndTags);
                return;
            }
        }
        
        _linkTypesMenuControl!.HideMenu();
        
        await OnLinkTypeChanged.InvokeAsync();
    }

    private async Task RemoveLinkTypeAsync()
    {
        foreach (var link in Links)
        {
            // Passing Guid.Empty as the type id clears it. Unlike the other two loops, exceptions
            // from this call are not caught here.
            await BrainContext.SetLinkTypeAsync(link.Id, Guid.Empty);
        }
        
        _linkTypesMenuControl!.HideMenu();
        
        await OnLinkTypeChanged.InvokeAsync();
    }
    
    public void OpenTypeMenu()
    {
        // This does nothing if the menu control reference has not been set yet.
        _linkTypesMenuControl?.ShowMenu(null);
    }

    public void HideMenu()
    {
        _linkTypesMenuControl?.HideMenu();
    }

    public void Dispose()
    {
    }
}
