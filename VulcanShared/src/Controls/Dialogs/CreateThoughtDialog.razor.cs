using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Model;
using Venus.Services;
using VulcanShared.Commands;
using VulcanShared.GuidedExperience;
using VulcanShared.Helpers;
using VulcanShared.Model;
using static WelreLio.Sys.Logging.LogManager;

namespace VulcanShared.Controls.Dialogs;

public class CreateThoughtDialog : VenusComponentBase
{
    private static readonly WelreLio.Sys.Logging.ILogger logger = GetLogger("VulcanShared.Controls.Dialogs.CreateThoughtDialog");

    private const int _width = 500;
    private const string _widthClass = "w-[500px]";

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    private BrainContext? BrainContext => InteractionContext?.BrainContext;

    [Inject] private GuidedModuleRunner GuidedModuleRunner { get; set; }

    public bool IsShowing => _popover?.IsShowing ?? false;
    public ThoughtSelector? ThoughtSelector => _thoughtSelector;

    private Popover _popover;
    private ThoughtSelector _thoughtSelector;
    private int _startingHeight = 40;

    [Inject] VenusJS VenusJS { get; set; }
    [Inject] ILocalizer Localizer { get; set; }
    [Inject] VulcanClientInfo ClientInfo { get; set; }
    [Inject] VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private FocusManager FocusManager { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    private string[]? _allowedKeyboardShortcuts;
    private static readonly string[] AllowedCommandIds = new[]
    {
        "Brain.ActivateTag",
        "Brain.ActivateType",
        "Thought.CreateOrLinkChild",
        "Thought.CreateOrLinkParent",
        "Thought.CreateOrLinkJump"
    };

    #region Constants


    private const int _childOffsetY = 80;  // Open the popup below the source thought
    private const int _parentOffsetY = -80; // Open the popup above the source thought
    private const int _jumpOffsetX = -400;  // Open the popup to the left of the source thought
    private const int _jumpOffsetY = -40;   // Open the popup slightly above the source thought

    #endregion

    #region State


    private WelreLio.Core.Model.LinkRelation _linkRelation = WelreLio.Core.Model.LinkRelation.Child;
    private Guid _sourceThoughtId;
    private string _placeholderText = "";

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Popover>(0);
        builder.AddComponentParameter(1, "OnBackgroundClick", EventCallback.Factory.Create(this, new Func<Task>(HandleBackgroundClickAsync)));
        builder.AddComponentParameter(2, "OnEscapeKeyPressed", EventCallback.Factory.Create(this, new Action(Dismiss)));
        builder.AddComponentParameter(3, "OnVisibilityChanged", EventCallback.Factory.Create<bool>(this, HandleVisibilityChangedAsync));
        builder.AddComponentParameter(4, "AllowedKeyboardShortcuts", _allowedKeyboardShortcuts);
        builder.AddComponentParameter(5, "AllowContextMenu", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "popup-window p-1 " + _widthClass);
            content.OpenComponent<ThoughtSelector>(9);
            content.AddComponentParameter(10, "AllowCreation", true);
            content.AddComponentParameter(11, "AllowMultipleBrains", false);
            content.AddComponentParameter(12, "ExcludeActiveThought", true);
            content.AddComponentParameter(13, "ShowTypeAndTags", true);
            content.AddComponentParameter(14, "ShowRecentsAndPins", true);
            content.AddComponentParameter(15, "MultiSelectMode", true);
            content.AddComponentParameter(16, "PreferCreateButtonSelection", true);
            content.AddComponentParameter(17, "SourceThoughtId", _sourceThoughtId);
            content.AddComponentParameter(18, "LinkRelation", _linkRelation);
            content.AddComponentParameter(19, "PlaceholderText", _placeholderText);
            content.AddComponentParameter(20, "OnThoughtSelected", EventCallback.Factory.Create<ThoughtSelectorResult>(this, HandleThoughtSelectedAsync));
            content.AddComponentParameter(21, "OnDismissRequested", new Action(Dismiss));
            content.AddComponentParameter(22, "OnContentChanged", new Action(HandleContentChanged));
            content.AddComponentReferenceCapture(23, value => _thoughtSelector = (ThoughtSelector)value);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(24, value => _popover = (Popover)value);
        builder.CloseComponent();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Shows the create thought dialog. If x/y are not specified, positions it at the
    /// on-screen center of the source thought, falling back to the screen center.
    /// </summary>
    /// <param name="sourceThoughtId">The thought to link to (defaults to active thought)</param>
    /// <param name="linkRelation">The relationship type</param>
    /// <param name="x">Horizontal position (defaults to screen center)</param>
    /// <param name="y">Vertical position (defaults to screen center)</param>
    /// <param name="onDismissed">Callback invoked when the dialog closes</param>
    public async Task ShowAsync(
        Guid? sourceThoughtId = null,
        WelreLio.Core.Model.LinkRelation? linkRelation = null,
        double? x = null,
        double? y = null,
        Func<Task>? onDismissed = null)
    {
        //Dismiss Thought Properties dialog since it's somewhat modal
        if (InteractionContext?.ActiveBrainDialogs?.IsPropertiesDialogShowing ?? false)
        {
            InteractionContext.ActiveBrainDialogs.PropertiesDialog?.Dismiss();
        }

        _onDismissed = onDismissed;

        // With no source id and no active thought this falls back to Guid.Empty;
        // GetThoughtScreenCenterAsync is still called with that id.
        _sourceThoughtId = sourceThoughtId ?? BrainContext?.ActiveThought?.Id ?? Guid.Empty;
        _linkRelation = linkRelation ?? WelreLio.Core.Model.LinkRelation.Child;
        _placeholderText = _linkRelation switch
        {
            WelreLio.Core.Model.LinkRelation.Child => Localizer["SearchInput.ChildThoughtNamePlaceholder"],
            WelreLio.Core.Model.LinkRelation.Parent => Localizer["SearchInput.ParentThoughtNamePlaceholder"],
            WelreLio.Core.Model.LinkRelation.Jump => Localizer["SearchInput.JumpThoughtNamePlaceholder"],
            WelreLio.Core.Model.LinkRelation.Sibling => Localizer["SearchInput.SiblingThoughtNamePlaceholder"],
            _ => Localizer["SearchInput.ThoughtNamePlaceholder"]
        };

        // Calculate center position if not specified
        if (!x.HasValue || !y.HasValue)
        {
            (double defaultX, double defaultY, bool foundValidSourcePosition) = await PopupPositionHelper.GetThoughtScreenCenterAsync(InteractionContext, VenusSession, _sourceThoughtId, venusJS: VenusJS);
            x = defaultX;
            y = defaultY;

            //Offset popup from source thought when setting children, parents, or jumps
            if (foundValidSourcePosition)
            {
                switch (_linkRelation)
                {
                    case WelreLio.Core.Model.LinkRelation.Child:
                        y += _childOffsetY;
                        break;
                    case WelreLio.Core.Model.LinkRelation.Parent:
                        y += _parentOffsetY;
                        break;
                    case WelreLio.Core.Model.LinkRelation.Jump:
                        x += _jumpOffsetX;
                        y += _jumpOffsetY;
                        break;
                }
            }
        }

        // Adjust for panel width and height to center the popup
        x ??= VenusSession.Width / 2;
        y ??= VenusSession.Height / 2;

        // Shifts the anchor point to the popup's top-left corner so the point ends up at its
        // centre; e.g. an anchor at (800, 300) becomes (550, 280) with the 500 width and the
        // starting height of 40.
        x = x - (_width / 2);
        y = y - (_startingHeight / 2);

        try
        {
            // The shortcut list is rebuilt on every show, so changes to the input bindings take
            // effect the next time the dialog opens.
            var inputBindings = await ClientInfo.GetInputBindingsAsync();
            _allowedKeyboardShortcuts = VulcanCommandManager.GetKeyboardShortcutsForCommands(AllowedCommandIds, inputBindings);
        }
        catch (Exception e)
        {
            logger.Error($"Failed to resolve allowed command IDs to keyboard shortcuts: {e.Message}");
            // On failure the list is set back to null, so no shortcut list from an earlier show is
            // passed to the popover.
            _allowedKeyboardShortcuts = null;
        }

        // The re-render passes the new source, relation, placeholder and shortcuts to the popover
        // and selector before the popover is shown.
        StateHasChanged();
        _popover?.Show(x ?? 0, y ?? 0);
        GuidedModuleRunner?.NotifyEvent("create-thought-dialog-shown");
        // The selector reference exists only after the first render, so on the very first show
        // focus may not move to the input.
        if (_thoughtSelector != null)
        {
            await _thoughtSelector.FocusAsync();
        }
    }

    #endregion

    #region Event Handlers

    private async Task HandleThoughtSelectedAsync(ThoughtSelectorResult result)
    {
        //if there is no relationship, make active
        if (_linkRelation == default(WelreLio.Core.Model.LinkRelation))
        {
            if (result.Thoughts.Count > 0)
            {
                await BrainContext!.ActivateThoughtAsync(result.Thoughts[0].Id);
            }
        }
        else
        {
            // If Shift is held while creating a parent link, make this new parent the exclusive parent of the source thought
            bool makeExclusiveParent = result.IsShiftKeyDown && _linkRelation == WelreLio.Core.Model.LinkRelation.Parent;

            // Thoughts are linked one by one in selection order; each link call is awaited before
            // the next begins.
            foreach (var thought in result.Thoughts)
            {
                if (makeExclusiveParent)
                {
                    // Reparent removes all existing parent links and creates a new one to this parent
                    await BrainContext!.ReparentThoughtAsync(_sourceThoughtId, thought.Id, _linkRelation);
                    // Later thoughts in the same selection go through the normal link path below,
                    // including its already-linked check.
                    makeExclusiveParent = false; // Only make it exclusive for the first thought
                }
                else if (!result.AlreadyLinkedThoughtIds.Contains(thought.Id))
                {
                    await BrainContext!.CreateOrModifyLinkAsync(_sourceThoughtId, thought.Id, _linkRelation);
                }
                //else we silently ignore adding it, don't want to give warning to user since already linked thought may be
                //used to substitute a synonym
            }
        }

        // The popover is hidden only after every link call has finished; if a call throws, the
        // popover stays open and focus is not returned.
        _popover?.Hide();

        // The event id is the first selected thought, or null when nothing was selected.
        GuidedModuleRunner?.NotifyEvent("plex-thought-created", result.Thoughts.Count > 0 ? result.Thoughts[0].Id : null);

        await FocusManager.ChangeFocusAsync(FocusedArea.Plex);
        FocusManager.SetSearchUIShowing(false);
    }

    private void Dismiss()
    {
        _popover?.Hide();

        // Dismiss is a synchronous callback, so the focus change is started without being awaited.
        _ = FocusManager.ChangeFocusAsync(FocusedArea.Plex);
        FocusManager.SetSearchUIShowing(false);
    }

    private void HandleContentChanged()
    {
        // Search results appeared or disappeared, causing layout change
        // Re-clamp the popup to stay within the right edge
        _popover?.KeepOnScreen();
    }

    private Func<Task>? _onDismissed;

    /// <summary>
    /// Clearing _onDismissed before the callback is awaited makes it run at most once per show,
    /// even if visibility changes again while it is running.
    /// </summary>
    private async Task HandleVisibilityChangedAsync(bool isVisible)
    {
        if (!isVisible && _onDismissed is { } callback)
        {
            _onDismissed = null;
            await callback();
        }
    }

    /// <summary>
    /// A click on the background creates a thought from the current input with the current source
    /// and relation, rather than closing the dialog without action.
    /// </summary>
    private async Task HandleBackgroundClickAsync()
    {
        if (_thoughtSelector is not null)
        {
            await _thoughtSelector.HandleCreateThoughtClickedAsync(_sourceThoughtId, _linkRelation);
        }
    }

    #endregion
}
