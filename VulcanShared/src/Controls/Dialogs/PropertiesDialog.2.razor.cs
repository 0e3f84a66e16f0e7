/*
 * Shows a draggable properties dialog for one thought or link. Content is loaded asynchronously
 * into a ContentEntityContext that PropertiesDisplay renders, with a spinner shown while no
 * context exists. Show subscribes to data-eviction and thought-activation events, resolves the
 * allowed command IDs to keyboard shortcuts, opens the BaseDialog, queues positioning for after
 * the next render and starts the load. Eviction of the displayed entity reloads it, and activating
 * a different thought closes the dialog. Dismiss and Dispose undo the subscriptions, and Dismiss
 * also clears the loaded context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Runtime.CompilerServices;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using Keza.View;

namespace VulcanShared.Controls.Dialogs;

public partial class PropertiesDialog : ComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.Dialogs.PropertiesDialog");

    /// <summary>
    /// Source of the eviction and activation events, the brain context used for loading and the
    /// content-area theme. Every use null-checks it, so without it the dialog opens but keeps
    /// showing the spinner.
    /// </summary>
    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    /// <summary>
    /// Receives the loaded context's Source after each successful load, including reloads triggered
    /// by eviction.
    /// </summary>
    [Parameter] public Action<IAttachmentSource>? OnEntitySet { get; set; }

    [Parameter] public Action? OnDialogClosed { get; set; }

    /// <summary>
    ///     Gets the DOM element ID of the dialog element.
    /// </summary>
    public string? DialogElementId => _baseDialog?.DialogElementId;

    /// <summary>
    ///     Gets whether the properties dialog is currently displayed.
    /// </summary>
    public bool IsShowing => _baseDialog?.IsShowing ?? false;

    /// <summary>
    /// The injected services are used only while showing and loading: input bindings, shortcut
    /// mapping, phone detection, JS positioning calls and image request IDs.
    /// </summary>
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject] private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject] private VenusSession VenusSession { get; set; } = null!;

    [Inject] private VenusJS VenusJS { get; set; } = null!;

    [Inject] private VulcanJS VulcanJS { get; set; } = null!;

    [Inject] private ImageRequestManager ImageRequestManager { get; set; } = null!;

    /// <summary>
    /// Assigned only by the reference capture in BuildRenderTree, so it stays null until the first
    /// render has happened.
    /// </summary>
    private BaseDialog _baseDialog = null!;
    /// <summary>
    /// Captured when PropertiesDisplay renders; while the spinner shows it may be unset or still
    /// refer to an earlier display.
    /// </summary>
    private PropertiesDisplay? _propertiesDisplay;
    /// <summary>
    /// Null means nothing is loaded, either during loading or after Dismiss. Rendering, the
    /// eviction handler and the activation handler all branch on this.
    /// </summary>
    private ContentEntityContext? _entityContext;
    /// <summary>
    /// These flags keep repeated Show calls from attaching a handler twice and keep the unsubscribe
    /// methods from detaching a handler that was never added.
    /// </summary>
    private bool _isSubscribedToDataEvicted;
    private bool _isSubscribedToActivatingThought;
    /// <summary>
    /// Recomputed on every show and passed to BaseDialog; it is null when the lookup fails.
    /// </summary>
    private string[]? _allowedKeyboardShortcuts;

    // Commands to allow in content area properties dialogs
    private static readonly string[] AllowedCommandIds =
    [
        "Thought.SelectStockIcon",
        "Thought.PasteThoughtIcon",
        "Brain.ActivateTag",
        "Brain.ActivateType",
        "Thought.CreateOrLinkChild",
        "Thought.CreateOrLinkParent",
        "Thought.CreateOrLinkJump",
        "Attachment.AddUrlAttachment",
        "Attachment.AddFileAttachment",
        "Attachment.LinkToFileAttachment",
        "Attachment.LinkToFolderAttachment",
        "Attachment.OpenAttachmentSourceFolder",
        "CalendarEvent.CreateEventForThought",
        "Thought.ShowHistory",
        "Thought.TogglePin",
        "Thought.TogglePrivateThought",
        "Thought.CopyThought",
        "Thought.CopyLocalThoughtUrl",
        "Thought.CopyWebThoughtUrl",
        "Thought.ChangeThoughtKind",
        "Thought.DuplicateThought",
        "Thought.SetHomeThought",
        "Thought.WebSearch",
        "Thought.ForgetThought",
        "Thought.DeleteThought"
    ];

    /// <summary>
    /// Renders a BaseDialog whose cancel action calls Dismiss. Inside it goes a themed div holding
    /// either the PropertiesDisplay, wrapped in a fixed IsInContentArea=false cascading value, or a
    /// Spinner when no context is loaded.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BaseDialog>(0);
        __builder.AddComponentParameter(1, "OnCancel", (Action)Dismiss);
        __builder.AddComponentParameter(2, "AllowedKeyboardShortcuts", _allowedKeyboardShortcuts);
        __builder.AddComponentParameter(3, "Settings", new BaseDialog.DialogSettings
        {
            IsDraggable = true,
            IsFullyTransparent = true,
            BlurBackground = false,
            RemoveDefaultPadding = true,
            DisableScrolling = true
        });
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "p-2 max-w-[30rem]");
            __builder2.AddAttribute(7, "style", GetBackgroundStyle());
            if (_entityContext != null)
            {
                __builder2.OpenComponent<CascadingValue<bool>>(8);
                __builder2.AddComponentParameter(9, "Name", "IsInContentArea");
                __builder2.AddComponentParameter(10, "Value", false);
                __builder2.AddComponentParameter(11, "IsFixed", true);
                __builder2.AddComponentParameter(12, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<PropertiesDisplay>(13);
                    __builder3.AddComponentParameter(14, "EntityContext", _entityContext);
                    __builder3.AddComponentParameter(15, "OnSubmit", (Action)Dismiss);
                    __builder3.AddComponentReferenceCapture(16, (__value) => { _propertiesDisplay = (PropertiesDisplay)__value; });
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else
            {
                __builder2.OpenComponent<Spinner>(17);
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
        }));
        // The dialog reference is captured here, which makes DialogElementId, IsShowing and the
        // Show/Hide calls usable after the first render.
        __builder.AddComponentReferenceCapture(18, (__value) => { _baseDialog = (BaseDialog)__value; });
        __builder.CloseComponent();
    }

    /// <summary>
    ///     Shows the properties dialog for a thought or link.
    /// </summary>
    public void Show(Guid entityId, EntityType entityType)
    {
        ShowInternal(entityId, entityType, null, null);
    }

    /// <summary>
    ///     Shows the properties dialog for a thought or link at a specific screen position.
    /// </summary>
    /// <param name="entityId">The thought or link ID.</param>
    /// <param name="entityType">The entity type (thought or link).</param>
    /// <param name="x">The X screen coordinate for the anchor point.</param>
    /// <param name="y">The Y screen coordinate for the anchor point.</param>
    public void Show(Guid entityId, EntityType entityType, double x, double y)
    {
        ShowInternal(entityId, entityType, x, y);
    }

    /// <summary>
    /// This method is async void, so callers return at the first await and do not wait for the
    /// dialog to open.
    /// </summary>
    private async void ShowInternal(Guid entityId, EntityType entityType, double? x, double? y)
    {
        // Subscribing before the load starts means an eviction that arrives during loading can
        // already reach the handler, although the handler ignores it while the context is null.
        EnsureDataEvictedSubscription();
        EnsureActivatingThoughtSubscription();

        // Convert allowed command IDs to keyboard shortcuts
        try
        {
            // Bindings are fetched again on every show, so shortcuts changed since the last show
            // are picked up.
            var bindings = await ClientInfo.GetInputBindingsAsync();
            _allowedKeyboardShortcuts = VulcanCommandManager.GetKeyboardShortcutsForCommands(AllowedCommandIds, bindings);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to resolve allowed command IDs to keyboard shortcuts: {ex.Message}"));
            _allowedKeyboardShortcuts = null;
        }

        // The render runs before Show so that BaseDialog already has the new shortcut list when it
        // opens.
        await InvokeAsync(StateHasChanged);
        _baseDialog.Show();
        // Explicit coordinates take priority. Without them only thoughts are aligned to their
        // element, and a link keeps the dialog's default placement.
        if (x.HasValue && y.HasValue)
        {
            QueuePositioningAtPoint(x.Value, y.Value);
        }
        else if (entityType == EntityType.Thought)
        {
            QueuePositioning(entityId);
        }
        // The load is not awaited. Its exceptions go to logging under this label, and Show returns
        // while the spinner is still visible.
        LoadEntityContextAsync(entityId, entityType).EnableExceptionLogging("ThoughtPropertiesDialog.Show.LoadEntityContextAsync");
    }

    /// <summary>
    ///     Hides the properties dialog.
    /// </summary>
    public void Dismiss()
    {
        // Unsubscribing here stops a hidden dialog from reloading on eviction or calling Dismiss
        // again on activation. Clearing the context makes the next Show start from the spinner.
        _baseDialog.Hide();
        UnsubscribeFromDataEvicted();
        UnsubscribeFromActivatingThought();
        _entityContext = null;
        OnDialogClosed?.Invoke();
    }

    private void EnsureDataEvictedSubscription()
    {
        // If InteractionContext is missing, the flag stays false, so a later Show tries to
        // subscribe again.
        if (!_isSubscribedToDataEvicted && InteractionContext != null)
        {
            InteractionContext.DataEvicted += DataEvictedHandlerAsync;
            _isSubscribedToDataEvicted = true;
        }
    }

    private void UnsubscribeFromDataEvicted()
    {
        if (_isSubscribedToDataEvicted && InteractionContext != null)
        {
            InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
            _isSubscribedToDataEvicted = false;
        }
    }

    private void EnsureActivatingThoughtSubscription()
    {
        // Requires BrainContext as well as InteractionContext, since the activation event lives on
        // the brain context.
        if (!_isSubscribedToActivatingThought && InteractionContext?.BrainContext != null)
        {
            InteractionContext.BrainContext.ActivatingThought += ActivatingThoughtHandler;
            _isSubscribedToActivatingThought = true;
        }
    }

    private void UnsubscribeFromActivatingThought()
    {
        if (_isSubscribedToActivatingThought && InteractionContext?.BrainContext != null)
        {
            InteractionContext.BrainContext.ActivatingThought -= ActivatingThoughtHandler;
            _isSubscribedToActivatingThought = false;
        }
    }

    /// <summary>
    /// The event can arrive outside the renderer's synchronization context, so Dismiss is routed
    /// through InvokeAsync.
    /// </summary>
    private void ActivatingThoughtHandler(object? sender, ActivatingEventArgs e)
    {
        // Close dialog if a thought other than the one being displayed is being activated
        if (IsShowing && e.Id != _entityContext?.EntityId)
        {
            InvokeAsync(Dismiss);
        }
    }

    private async Task DataEvictedHandlerAsync(object? sender, DataChangedEventArgs e)
    {
        // Nothing to refresh while loading or after Dismiss.
        if (_entityContext == null) return;

        // Check if the entity being displayed was evicted
        var wasThoughtEvicted = e.Evictor.Thoughts.Any(t => t.Id == _entityContext.EntityId);
        var wasLinkEvicted = e.Evictor.Links.Any(l => l.Id == _entityContext.EntityId);
        // A content refresh request for the entity's ID also triggers a reload, even when the
        // entity itself was not evicted.
        var needsRefresh = e.Evictor.SourceIdsNeedingContentRefresh.Any(id => id == _entityContext.EntityId);

        if (wasThoughtEvicted || wasLinkEvicted || needsRefresh)
        {
            // The ID and type are read as arguments before LoadEntityContextAsync clears
            // _entityContext, so the same entity is reloaded; the spinner shows again during the
            // reload.
            await LoadEntityContextAsync(_entityContext.EntityId, _entityContext.EntityType);
        }
    }

    private async Task LoadEntityContextAsync(Guid entityId, EntityType entityType)
    {
        try
        {
            _entityContext = null; // Clear any previous context
            await InvokeAsync(StateHasChanged); // Show spinner first
            // Returning here leaves the context null, so the spinner stays until the dialog is
            // dismissed.
            if (InteractionContext?.BrainContext == null)
            {
                return; // Cannot load without a brain context
            }
            var brainContext = InteractionContext.BrainContext;
            Thought? thought = null;
            Link? link = null;
            switch (entityType)
            {
                case EntityType.Thought:
                    {
                        var thoughtResponse = await brainContext.GetThoughtAsync(entityId, false);
                        thought = thoughtResponse?.Thought;
                        if (thought == null)
                        {
                            logger.Error(LogMessage.Create($"Failed to load thought with ID {entityId} for properties dialog."));
                            _entityContext = null;
                            await InvokeAsync(StateHasChanged);
                            return;
                        }
                        break;
                    }

                case EntityType.Link:
                    {
                        var linkResponse = await brainContext.GetLinkAsync(entityId, true);
                        link = linkResponse?.Link;
                        if (link == null)
                        {
                            logger.Error(LogMessage.Create($"Failed to load link with ID {entityId} for properties dialog."));
                            _entityContext = null;
                            await InvokeAsync(StateHasChanged);
                            return;
                        }
                        break;
                    }

                // The thrown exception is caught below and logged, which again leaves the spinner
                // showing.
                default:
                    throw new ArgumentOutOfRangeException(nameof(entityType), $"Unsupported entity type: {entityType}");
            }
            // The enum cast converts by underlying numeric value, so it relies on the two
            // EntityType enums assigning matching numbers. A null attachment result becomes an
            // empty collection.
            var attachments = await brainContext.GetAttachmentsForDisplayAsync(entityId, (Attachment.EntityType)entityType) ?? [];
            var thoughtIconAttachment = await brainContext.GetThoughtIconAttachmentAsync(entityId);

            // The switch above returns unless it set exactly one of thought or link. This means
            // one of the two branches below always assigns _entityContext before it is used.
            if (thought != null)
            {
                // The icon image request ID is built from the client ID, the thought's icon
                // request and the brain's visibility.
                var imageRequestId = ImageRequestManager.GetImageRequestId(
                    InteractionContext!.ClientInfo.ClientId,
                    thought.IconImageRequest,
                    brainContext.Brain.BrainVisibility);

                // Type stays null when the thought has no TypeId or the type tree cannot supply
                // the item.
                Thought? type = null;
                if (thought.TypeId != null)
                {
                    var typeTree = await brainContext.GetThoughtTypeTreeAsync();
                    type = typeTree?.GetItem(thought.TypeId.Value);
                }

                var tags = thought.TagIds?.ToList() ?? [];

                // Populate computed tags
                var computedTags = await brainContext.GetThoughtTagsAsync(thought.Id);
                // Computed tags are appended to a copy of the explicit tag IDs.
                tags.AddRange(computedTags.Select(t => t.Id));

                // The tag tree is fetched only when at least one explicit or computed tag exists,
                // so a thought without tags gets null available tags.
                var treeTags = tags.Count > 0
                    ? await brainContext.GetThoughtTagTreeAsync()
                    : null;

                List<Thought>? availableTags = null;
                if (treeTags != null)
                {
                    // Filtering the tree's items means an ID listed both explicitly and as a
                    // computed tag still yields a single entry, and IDs missing from the tree are
                    // dropped.
                    availableTags = treeTags.GetItems()
                        .Where(t => tags.Contains(t.Id))
                        .ToList();
                }

                var hasNotes = thought.ThoughtIconInfo?.HasNotes ?? false;
                _entityContext = new ContentEntityContext(thought, thought?.CleanedUpName ?? thought?.Name,
                    thought?.Label, null, _entityContext?.EntityId ?? Guid.Empty, attachments, thoughtIconAttachment,
                    imageRequestId, type, availableTags, hasNotes);
            }
            else if (link != null)
            {
                // Links get no label, image request, type, tags or notes. The link's own ID goes
                // into the fourth constructor slot, which the thought branch leaves null.
                _entityContext = new ContentEntityContext(link, link.CleanedUpName ?? link.Name,
                    null, link.Id, _entityContext?.EntityId ?? Guid.Empty, attachments, thoughtIconAttachment,
                    Guid.Empty, null, null, false);
            }

            // The hero image is turned off for every context shown in this dialog.
            _entityContext.SetShowHeroImage(false);
            OnEntitySet?.Invoke(_entityContext.Source);
            // This render replaces the spinner with PropertiesDisplay.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Failures are only logged and _entityContext is not restored, so the spinner keeps
            // showing until the dialog is dismissed.
            logger.Error(LogMessage.Create($"Failed to load entity: {ex}"));
        }
    }

    /// <summary>
    /// Removes the handlers so the interaction and brain contexts no longer call into this
    /// component after disposal.
    /// </summary>
    public void Dispose()
    {
        UnsubscribeFromDataEvicted();
        UnsubscribeFromActivatingThought();
    }

    /// <summary>
    ///     Aligns the dialog to the thought's element, then shifts it to keep the entire dialog on screen.
    /// </summary>
    /// <remarks>
    ///     Phones are skipped because they show the dialog as a full-screen bottom sheet. If the thought element ID
    ///     is not found in the DOM, positioning is skipped and the dialog remains at its default placement.
    /// </remarks>
    private void QueuePositioning(Guid thoughtId)
    {
        // Phone users get no positioning.
        if (VenusSession?.IsPhoneUser ?? false)
        {
            return;
        }

        // The element ID is read now. If the dialog has not rendered yet, the ID is empty and
        // positioning is skipped rather than retried.
        var dialogElementId = DialogElementId;
        if (string.IsNullOrEmpty(dialogElementId))
            return;

        var thoughtIdString = thoughtId.ToString();
        // Positioning is deferred to the next render so the JS calls act on the dialog element as
        // rendered after Show.
        VenusJS.QueueActionOnNextRender(async () =>
        {
            try
            {
                var thoughtElementId = await VulcanJS.PlexAnimatorInvokeAsync<string?>("getThoughtElementId", thoughtIdString);
                if (string.IsNullOrEmpty(thoughtElementId))
                    return;

                // Offsets are reset before the alignment, and keepOnScreen runs last so its shift
                // applies to the final aligned position.
                await VenusJS.VenusUtilsInvokeVoidAsync("resetElementOffsets", dialogElementId);
                await VenusJS.VenusUtilsInvokeVoidAsync(
                    "alignElementAnchorPoints",
                    thoughtElementId,
                    dialogElementId,
                    AnchorPoint.Top,
                    AnchorPoint.Bottom,
                    0,
                    0,
                    false,
                    false);
                await VenusJS.VenusUtilsInvokeVoidAsync("keepOnScreen", dialogElementId, false);
            }
            catch (Exception ex)
            {
                // Positioning failures are logged and otherwise ignored; the dialog stays wherever
                // it currently is.
                logger.Error(LogMessage.Create($"Failed to align thought properties dialog: {ex}"));
            }
        });
    }

    /// <summary>
    ///     Positions the dialog at a specific screen point, then shifts to keep the dialog on screen.
    /// </summary>
    private void QueuePositioningAtPoint(double x, double y)
    {
        if (VenusSession?.IsPhoneUser ?? false)
        {
            return;
        }

        var dialogElementId = DialogElementId;
        if (string.IsNullOrEmpty(dialogElementId))
            return;

        VenusJS.QueueActionOnNextRender(async () =>
        {
            try
            {
                // The point becomes the dialog's top-left anchor. The keepOnScreen call then moves
                // the dialog back into view when it would extend past the screen edge.
                await VenusJS.VenusUtilsInvokeVoidAsync("resetElementOffsets", dialogElementId);
                await VenusJS.VenusUtilsInvokeVoidAsync(
                    "placeElementAnchorPoint",
                    dialogElementId,
                    AnchorPoint.TopLeft,
                    x,
                    y,
                    0,
                    0,
                    false,
                    false);
                await VenusJS.VenusUtilsInvokeVoidAsync("keepOnScreen", dialogElementId, false);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to position properties dialog at point: {ex}"));
            }
        });
    }

    /// <summary>
    ///     Activates the type editor within the currently displayed <see cref="PropertiesDisplay" />.
    /// </summary>
    public void ActivateType()
    {
        // Does nothing when no PropertiesDisplay reference has been captured yet.
        _propertiesDisplay?.ActivateTypeMenu();
    }

    /// <summary>
    ///     Activates the tag editor within the currently displayed <see cref="PropertiesDisplay" />.
    /// </summary>
    public void ActivateTag()
    {
        // Does nothing when no PropertiesDisplay reference has been captured yet.
        _propertiesDisplay?.ActivateTagMenu();
    }

    private string GetBackgroundStyle()
    {
        // An empty style leaves the dialog's default background in place.
        if (InteractionContext?.ContentAreaTheme?.BackgroundColor == null)
        {
            return "";
        }
        // Produces a CSS background declaration from the theme color's ToRGBAString output,
        // prefixed with #.
        return $"background: #{InteractionContext.ContentAreaTheme.BackgroundColor.ToRGBAString()};";
    }
}
