/*
 * Code-behind for a context menu shown for one link. Initialize binds the interaction manager to
 * the cascading context and the link, then loads the "LinkContextMenu" menu data. Custom entries
 * are resolved by id into render fragments for choosing a link type or adding from a template.
 * Each handler acts on the link and then reports the command id through OnCommandExecutedAsync.
 * Dispose releases the menu data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Models;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;
using Venus.Controls.Menu;

namespace VulcanShared.Controls.Menus;

public partial class LinkContextMenuControl
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(LinkContextMenuControl).FullName!);

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;

    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Parameter]
    public Link ActionLink { get; set; } = null!;

    [CascadingParameter]
	public IInteractionContext InteractionContext { get; set; } = null!;

    [Parameter]
	public Func<string, Task>? OnCommandExecutedAsync { get; set; }

    private MenuData _linkContextMenuData = null!;
	private MenuListControl _linkContextMenu = default!;
    private TemplateService _templateService = null!;

    private List<FileTypeInfo> _templates = [];

    private BrainContext BrainContext => InteractionContext.BrainContext;

    protected override void Initialize()
    {
		// The template service is resolved only on Deku backends; elsewhere it stays null and
		// LoadTemplates yields an empty list.
		if (BackendPlatformInfo.IsDeku)
		{
			_templateService = ServiceProvider.GetRequiredService<TemplateService>();
		}

		// Must run before GetMenuData, which receives the manager already bound to this link.
		InteractionManager.Initialize(InteractionContext, ActionLink);

		_linkContextMenuData = VulcanCommandManager.GetMenuData("LinkContextMenu", InteractionManager);
	}

    private string DefaultLinkTypeLinkColorStyle => InteractionContext.BrainSettings.Colors.LinkNormal.ToCssRgba(1.0);

    private void LoadTemplates()
    {
        _templates.Clear();
        // A null service gives an empty list instead of null.
        _templates = _templateService?.GetTemplates() ?? [];
    }

    private async Task OnTemplateSelectedAsync(FileTypeInfo template)
    {
        // A template with no extension is ignored: no dialog opens and the callback is not
        // invoked.
        if (string.IsNullOrEmpty(template.Extension))
        {
            return;
        }

        InteractionContext.ActiveBrainDialogs.ShowAddFromTemplateDialogForSpecificTemplate(ActionLink, template);

        // The null-forgiving call assumes the parent supplied the callback; if it is missing, this
        // line throws.
        await OnCommandExecutedAsync!("AddFromTemplatesCustomRenderFragment");
    }

    private RenderFragment GetCustomRenderFragment(string id)
    {
        // Ids are matched against the fragment member names via nameof, so renaming a fragment
        // changes the id it answers to; any other id throws.
        switch (id)
        {
			case nameof(SetTypeCustomRenderFragment):
				return SetTypeCustomRenderFragment;

            case nameof(AddFromTemplatesCustomRenderFragment):
                // Templates are reloaded each time this fragment is requested, so the list
                // reflects the service at that moment.
                LoadTemplates();
                return AddFromTemplatesCustomRenderFragment;

            default:
				throw new Exception("Unexpected id: " + id);
        }
    }

    private async Task SetLinkTypeAsync(LinkControl.LinkClickedEventArgs args)
    {
        Guid linkId = args.LinkId;
        try
        {
            await BrainContext.SetLinkTypeAsync(ActionLink.Id, linkId);
        }
        catch (ProUpgradeNoticeException)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
        }

        // Runs after a successful change and after an upgrade notice alike; any other exception
        // propagates and skips it.
        await OnCommandExecutedAsync!("SetTypeCustomRenderFragment");
    }

    private async Task SetUntypedLinkAsync()
    {
        // Guid.Empty as the type id clears the link's type.
        await SetLinkTypeAsync(new LinkControl.LinkClickedEventArgs { LinkId = Guid.Empty });
    }

    private async Task HandleNewLinkTypeCreatedAsync(Guid linkId)
	{
        try
        {
            await BrainContext.SetLinkTypeAsync(ActionLink.Id, linkId);
            // Unlike SetLinkTypeAsync, the callback runs only after a successful change; other
            // failures are logged, not rethrown.
            await OnCommandExecutedAsync!("SetTypeCustomRenderFragment");
        }
        catch (ProUpgradeNoticeException)
        {
            PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error setting link type. \nException: {ex}"));
        }
    }

	public void HideAllSubmenus()
	{
		_linkContextMenu.HideAllSubmenus();
	}

    public void Dispose()
    {
        // Null-conditional so disposal is harmless if Initialize never assigned the menu data.
        _linkContextMenuData?.Dispose();
    }
}
