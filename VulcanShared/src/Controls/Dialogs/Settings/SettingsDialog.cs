using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls.Dialogs;
using WelreLio.Client;
using WelreLio.Sys;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The settings dialog: a list of pages on the left (user, AI, device, and, when a brain is given,
/// that brain's pages) and the chosen page's settings widget on the right. Pending edits of a page
/// (ISettingsWidget) are saved before another page is shown or the dialog closes.
/// </summary>
public class SettingsDialog : VenusComponentBase
{
    public enum TabType
    {
        LastOpen,
        User,
        UserGeneral,
        UserContentArea,
        UserNotes,
        UserKeyboard,
        UserToolbar,
        UserTimeline,
        UserApiKeys,
        UserAccount,
        AiGeneral,
        AiScripts,
        AiToolPermissions,
        DevicePerformance,
        DeviceUpdates,
        DeviceEndpoints,
        Brain,
        BrainTheme,
        BrainThemeContent,
        BrainPlex,
        BrainPlexPins,
        BrainBackimator,
        BrainSync,
        BrainAccess,
        BrainActivity,
        BrainStatistics,
        BrainSharedLinks,
    }

    /// <summary>Lets the hosting page re-render after a settings page changed something it shows.</summary>
    [Parameter] public Action? RefreshPageCallback { get; set; }

    [Inject] private VulcanClientInfo ClientInfo { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;

    private BaseDialog _baseDialog;
    private TabType _tab = TabType.UserGeneral;
    private ExtendedBrainInfo _brain;
    private ISettingsWidget _widget;

    /// <summary>The account page's widget while that page is shown (set when it renders).</summary>
    public UserAccountSettingsWidget UserAccountSettingsWidget { get; private set; }

    // Each page and the widget that renders it. A page without a widget of its own
    // (BrainSharedLinks) opens the first page of its group.
    private static readonly (TabType Tab, Type Widget)[] UserPages =
    {
        (TabType.UserGeneral, typeof(UserOptionsSettingsWidget)),
        (TabType.UserContentArea, typeof(UserContentAreaSettingsWidget)),
        (TabType.UserNotes, typeof(UserNotesSettingsWidget)),
        (TabType.UserKeyboard, typeof(UserKeyboardSettingsWidget)),
        (TabType.UserToolbar, typeof(UserToolbarSettingsWidget)),
        (TabType.UserTimeline, typeof(UserTimelineSettingsWidget)),
        (TabType.UserApiKeys, typeof(LocalApiKeysSettingsWidget)),
        (TabType.UserAccount, typeof(UserAccountSettingsWidget)),
        (TabType.AiGeneral, typeof(AiGeneralSettingsWidget)),
        (TabType.AiScripts, typeof(AiScriptsSettingsWidget)),
        (TabType.AiToolPermissions, typeof(AiToolPermissionSettingsWidget)),
        (TabType.DevicePerformance, typeof(DevicePerformanceSettingsWidget)),
        (TabType.DeviceUpdates, typeof(DeviceUpdatesSettingsWidget)),
        (TabType.DeviceEndpoints, typeof(DeviceEndpointsSettingsWidget)),
    };

    private static readonly (TabType Tab, Type Widget)[] BrainPages =
    {
        (TabType.Brain, typeof(BrainContentSettingsWidget)),
        (TabType.BrainTheme, typeof(BrainThemePresetsSettingsWidget)),
        (TabType.BrainThemeContent, typeof(BrainThemeContentSettingsWidget)),
        (TabType.BrainPlex, typeof(BrainPlexSettingsWidget)),
        (TabType.BrainPlexPins, typeof(BrainPlexPinsAndPtlSettingsWidget)),
        (TabType.BrainBackimator, typeof(BrainBackimatorSettingsWidget)),
        (TabType.BrainSync, typeof(BrainSyncSettingsWidget)),
        (TabType.BrainAccess, typeof(BrainAccessSettingsWidget)),
        (TabType.BrainActivity, typeof(BrainActivitySettingsWidget)),
        (TabType.BrainStatistics, typeof(BrainStatisticsSettingsWidget)),
    };

    private IEnumerable<(TabType Tab, Type Widget)> Pages => _brain == null ? UserPages : UserPages.Concat(BrainPages);

    /// <summary>
    /// Opens the dialog on the given page; LastOpen reopens the page the user last looked at.
    /// Brain pages need the brain they apply to.
    /// </summary>
    public void Show(TabType tab, ExtendedBrainInfo brain = null)
    {
        _brain = brain;
        if (tab == TabType.LastOpen)
        {
            tab = ClientInfo.LastOpenedSettingsTab;
        }
        _tab = ResolvePage(tab);
        _baseDialog?.Show();
        StateHasChanged();
    }

    /// <summary>Closes the dialog; the page it was on is kept for the next Show.</summary>
    public void Hide() => _baseDialog?.Hide();

    private TabType ResolvePage(TabType tab)
    {
        if (Pages.Any(p => p.Tab == tab))
        {
            return tab;
        }
        var isBrainTab = tab >= TabType.Brain;
        return isBrainTab && _brain != null ? TabType.Brain : TabType.UserGeneral;
    }

    private async Task SelectPageAsync(TabType tab)
    {
        if (!await SavePendingChangesAsync())
        {
            return;
        }
        _tab = tab;
        ClientInfo.LastOpenedSettingsTab = tab;
        StateHasChanged();
    }

    private async Task<bool> SavePendingChangesAsync()
    {
        if (_widget?.HasUnsavedChanges == true)
        {
            return await _widget.HandleSaveChangesAsync();
        }
        return true;
    }

    private Task RefreshPageAsync() => InvokeAsync(() =>
    {
        StateHasChanged();
        RefreshPageCallback?.Invoke();
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BaseDialog>(0);
        builder.AddComponentParameter(1, "Title", Localizer["SettingsDialog.Title"]);
        builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
        builder.AddComponentParameter(3, "ShowSubmitButton", true);
        // BaseDialog stays open when its submit callback answers true; OK closes the dialog once the
        // page's changes are saved.
        builder.AddComponentParameter(4, "OnSubmitAsync", new Func<Task<bool>>(async () => !await SavePendingChangesAsync()));
        builder.AddComponentParameter(5, "Settings", new BaseDialog.DialogSettings
        {
            IsFullPageWidthWhenNarrow = true,
            IsDraggable = true,
        });
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildDialogContents);
        builder.AddComponentReferenceCapture(7, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void BuildDialogContents(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row gap-4 min-h-[24rem]");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-col gap-1 text-sm shrink-0");
        foreach (var page in Pages)
        {
            var tab = page.Tab;
            builder.OpenElement(4, "div");
            builder.SetKey(tab);
            builder.AddAttribute(5, "class", "cursor-pointer px-2 py-1 rounded " + (tab == _tab ? "bg-vapp-btn-active" : "hover:bg-vapp-btn-hover"));
            builder.AddAttribute(6, "keyboard-selectable", "");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => SelectPageAsync(tab)));
            builder.AddContent(8, Localizer["SettingsDialog." + tab]);
            builder.CloseElement();
        }
        builder.CloseElement();

        var widget = Pages.FirstOrDefault(p => p.Tab == _tab).Widget;
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex-grow min-w-0");
        if (widget != null)
        {
            builder.OpenComponent<CascadingValue<ExtendedBrainInfo>>(11);
            builder.AddComponentParameter(12, "Value", _brain);
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent(14, widget);
                // Each widget takes the parameters it declares; the others are left out.
                var props = widget.GetProperties().Where(p => p.IsDefined(typeof(ParameterAttribute), true)).Select(p => p.Name).ToHashSet();
                if (props.Contains("RefreshPageCallback")) content.AddComponentParameter(15, "RefreshPageCallback", new Func<Task>(RefreshPageAsync));
                if (props.Contains("OnRefreshPage")) content.AddComponentParameter(16, "OnRefreshPage", new Func<Task>(RefreshPageAsync));
                if (props.Contains("ActionBrain")) content.AddComponentParameter(17, "ActionBrain", _brain);
                if (props.Contains("Brain")) content.AddComponentParameter(18, "Brain", _brain);
                content.AddComponentReferenceCapture(19, value =>
                {
                    _widget = value as ISettingsWidget;
                    if (value is UserAccountSettingsWidget accountWidget) UserAccountSettingsWidget = accountWidget;
                });
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
