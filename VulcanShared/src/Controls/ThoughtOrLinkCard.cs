using System.Text;
using Keza;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using SkiaSharp;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Controls.Menus;
using Venus;
using Venus.Controls;
using Venus.Helpers;
using Venus.Model;

namespace VulcanShared.Controls;

/// <summary>
/// Data display card for thoughts or links with configurable visibility toggles
/// </summary>
public class ThoughtOrLinkCard : VenusComponentBase
{
    // Parameters
    [Parameter] public IAttachmentSource Source { get; set; }
    [Parameter] public bool ShowIcon { get; set; } = true;
    [Parameter] public bool ShowColors { get; set; } = true;
    [Parameter] public bool IconOnOwnRow { get; set; }
    [Parameter] public bool ShowType { get; set; }
    [Parameter] public bool ShowLabel { get; set; }
    [Parameter] public bool ShowTags { get; set; } = true;
    [Parameter] public bool ShowAttachments { get; set; }
    [Parameter] public bool ShowAttachmentCount { get; set; }
    [Parameter] public int MaxAttachmentsToShow { get; set; }
    [Parameter] public bool ShowNotes { get; set; }
    [Parameter] public bool ShowModificationDate { get; set; }
    [Parameter] public bool UseAbsoluteDate { get; set; }
    [Parameter] public DateTime? ModificationDateOverride { get; set; }
    [Parameter] public bool HeroIcon { get; set; }
    [Parameter] public bool ShowNameOnHero { get; set; }
    [Parameter] public int HeroWidthPercent { get; set; } = 40;
    [Parameter] public bool ForceHeroOnTop { get; set; }
    [Parameter] public bool TwoSectionLayout { get; set; }
    [Parameter] public int NarrowWidthCutoff { get; set; } = 500;
    [Parameter] public int FirstColumnPercent { get; set; } = 35;
    [Parameter] public int NotesPreviewLines { get; set; } = 5;
    [Parameter] public bool FullNotes { get; set; }
    [Parameter] public int NotesMaxCharacters { get; set; }
    [Parameter] public int NotesMaxLines { get; set; }
    /// <summary>
    /// Heading size increase as a multiplier. 0 = disabled, 1 = 100% increase (double size), 0.5 = 50% increase.
    /// </summary>
    [Parameter] public double NotesHeadingScale { get; set; } = 0.5;
    [Parameter] public int FirstColumnMaxWidth { get; set; }
    [Parameter] public BrainSettings BrainSettings { get; set; }
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

    // Click callback - if provided, called instead of default navigation behavior
    [Parameter] public EventCallback<IAttachmentSource> OnClick { get; set; }

    // Disable automatic click-to-activate behavior (useful when card content already handles navigation)
    [Parameter] public bool DisableDefaultClick { get; set; }
    
    // Disable context menu (e.g., when inside a list that has its own context menu)
    [Parameter] public bool DisableContextMenu { get; set; }
    
    // Hero image styling options
    [Parameter] public bool ShowBorder { get; set; } = true;
    [Parameter] public bool ShowShadow { get; set; }
    [Parameter] public double BackgroundOpacity { get; set; } = 0.75;
    [Parameter] public string AdditionalCssClass { get; set; }

    // Show the last user who modified this thought/link (optimized single-thought query)
    [Parameter] public bool ShowLastModifier { get; set; }

    // Optional shared cache of resolved BrainUsers to avoid fetching them repeatedly
    // across a screen (e.g. thought list). Keyed by UserId.
    [Parameter] public Dictionary<Guid, BrainUser> SharedBrainUserCache { get; set; }

    // Injected services
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private ICoreBlobStore CoreBlobStore { get; set; }
    [Inject] private FaviconManager FaviconManager { get; set; }
    [Inject] private MarkdownToHtmlConverter MarkdownToHtmlConverter { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private VulcanConfiguration VC { get; set; }
    [Inject] private ImageRequestManager ImageRequestManager { get; set; }

    // Helper to get SourceThought from Source
    private Thought SourceThought => Source as Thought;
    private Link SourceLink => Source as Link;
    private bool IsThought => Source is Thought;

    /// <summary>
    /// Each instance gets its own id so the scoped theme and override CSS touch only this card's
    /// notes.
    /// </summary>
    private string _notesContainerId = $"notes-{Guid.NewGuid():N}";
    private string _heroImageUrl;
    private string _foregroundColor;
    private string _subtitleColor;
    private string _backgroundColor;
    private string _notesHtml;
    private string _faviconUrl;
    private List<Attachment> _attachments = new();
    private List<Thought> _tags = new();
    private Thought _typeThought;
    private ContextPopover _contextPopover;
    private BrainUser _lastModifierUser;
    private bool _isLoading = true;

    // Convenience property to get BrainSettings from parameter or context
    private BrainSettings Settings => BrainSettings ?? InteractionContext?.BrainSettings;

    // Helper to get BrainContext from InteractionContext
    private BrainContext BrainContext => InteractionContext?.BrainContext;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContextPopover>(0);
        builder.AddComponentParameter(1, "PlaceOverlayUnderContentRoot", true);
        builder.AddComponentParameter(2, "Disabled", DisableContextMenu);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderCardContent);
        builder.AddAttribute(4, "PopoverContent", (RenderFragment)RenderPopoverContent);
        // The reference is kept so a context menu command can close the popover.
        builder.AddComponentReferenceCapture(5, value => _contextPopover = (ContextPopover)value);
        builder.CloseComponent();
    }

    // Card body plus the optional "last modified by" overlay in the bottom-right corner
    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative");

        // The two-section card is used only when notes or attachments actually loaded; otherwise
        // it falls back to one section even if TwoSectionLayout is set.
        if (TwoSectionLayout && HasContentSectionContent())
        {
            builder.OpenComponent<Card>(2);
            AddCardParameters(builder, twoSectionLayout: true);
            builder.AddAttribute(30, "SectionOneContent", RenderMetadataSection());
            builder.AddAttribute(31, "SectionTwoContent", RenderContentSection());
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Card>(3);
            AddCardParameters(builder, twoSectionLayout: false);
            // Sequence 30 matches the two-section branch; the different Card sequence numbers (2
            // and 3) keep the renderer from diffing one layout against the other.
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(inner =>
            {
                inner.AddContent(0, RenderMetadataSection());
                inner.AddContent(1, RenderContentSection());
            }));
            builder.CloseComponent();
        }

        // The overlay is absolutely placed inside the relative wrapper and ignores pointer events,
        // so clicks still reach the card below it.
        if (ShowLastModifier && _lastModifierUser != null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "absolute flex items-center gap-1 px-1.5 py-0.5 rounded-tl rounded-br-lg text-xs pointer-events-none z-10 border-t border-l");
            builder.AddAttribute(42, "style", "bottom: 1px; right: 1px; " + GetOverlayStyle());
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "truncate max-w-[120px]");
            builder.AddContent(45, _lastModifierUser.FirstName);
            builder.AddContent(46, " ");
            builder.AddContent(47, _lastModifierUser.LastName);
            builder.CloseElement();
            builder.OpenComponent<AccountIcon>(48);
            builder.AddComponentParameter(49, "Size", AccountIcon.AccountIconSize.Small);
            builder.AddComponentParameter(50, "DisableHover", true);
            builder.AddComponentParameter(51, "FirstName", _lastModifierUser.FirstName);
            builder.AddComponentParameter(52, "LastName", _lastModifierUser.LastName);
            builder.AddComponentParameter(53, "EmailAddress", _lastModifierUser.EmailAddress);
            builder.AddComponentParameter(54, "HideNotifications", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Parameters shared by the single-section and two-section card layouts
    private void AddCardParameters(RenderTreeBuilder builder, bool twoSectionLayout)
    {
        builder.AddComponentParameter(10, "Title", GetHeroTitle());
        builder.AddComponentParameter(11, "Subtitle", GetHeroSubtitle());
        builder.AddComponentParameter(12, "HeroImageUrl", _heroImageUrl);
        builder.AddComponentParameter(13, "HeroPosition", GetHeroPosition());
        builder.AddComponentParameter(14, "HeroWidthPercent", HeroWidthPercent);
        // The title overlay needs both flags; GetHeroTitle and GetHeroSubtitle apply the same
        // check, and the metadata section skips the name and label rows under that condition.
        builder.AddComponentParameter(15, "ShowTitleOnHero", HeroIcon && ShowNameOnHero);
        builder.AddComponentParameter(16, "ForegroundColor", _foregroundColor);
        builder.AddComponentParameter(17, "SubtitleColor", _subtitleColor);
        builder.AddComponentParameter(18, "BackgroundColor", _backgroundColor);
        builder.AddComponentParameter(19, "ShowColoredBackground", ShowColors);
        builder.AddComponentParameter(20, "TwoSectionLayout", twoSectionLayout);
        builder.AddComponentParameter(21, "NarrowWidthCutoff", NarrowWidthCutoff);
        builder.AddComponentParameter(22, "FirstColumnPercent", FirstColumnPercent);
        builder.AddComponentParameter(23, "FirstColumnMaxWidth", FirstColumnMaxWidth);
        // The card's click always goes through HandleClickAsync, which chooses between the
        // caller's OnClick and default activation.
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create(this, HandleClickAsync));
        builder.AddComponentParameter(25, "ShowBorder", ShowBorder);
        builder.AddComponentParameter(26, "ShowShadow", ShowShadow);
        builder.AddComponentParameter(27, "BackgroundOpacity", BackgroundOpacity);
        builder.AddComponentParameter(28, "AdditionalCssClass", AdditionalCssClass);
    }

    private void RenderPopoverContent(RenderTreeBuilder builder)
    {
        if (SourceThought != null)
        {
            builder.OpenComponent<ThoughtContextMenuControl>(0);
            builder.AddComponentParameter(1, "ActionThought", SourceThought);
            builder.AddComponentParameter(2, "OnCommandExecutedAsync", new Func<string, Task>(HandleContextMenuCommandAsync));
            builder.CloseComponent();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (Source == null)
        {
            return;
        }

        // Stays true for every awaited load below and is cleared only at the end, so a render in
        // between sees partly loaded fields.
        _isLoading = true;

        // Force re-apply inheritance to ensure render-time inheritance is computed
        // This fixes issues where cards render before inheritance is fully applied
        if (IsThought && SourceThought != null)
        {
            var thoughtTypeTree = BrainContext?.BrainGraph?.ThoughtTypeTree;
            if (thoughtTypeTree != null)
            {
                // Done before SetColors and the hero check, both of which read properties that may
                // come from the type through inheritance.
                thoughtTypeTree.ApplyInheritance(SourceThought);
            }
        }

        // Set colors from inherited or own properties
        SetColors();

        // Load favicon from bookmark FavIconUrl if ThoughtIconType is UrlFavIcon (async fetch, no download)
        _faviconUrl = null;
        if (ShowIcon && IsThought && SourceThought?.ThoughtIconInfo?.ThoughtIconType == ThoughtIconType.Favicon)
        {
            var domain = SourceThought.ThoughtIconInfo.ExtraData;
            if (!string.IsNullOrEmpty(domain))
            {
                var faviconUrl = await FaviconManager.GetFaviconAsync(domain);
                if (!string.IsNullOrEmpty(faviconUrl))
                {
                    _faviconUrl = faviconUrl;
                }
                else
                {
                    // No cached favicon — load in background
                    var thoughtId = SourceThought.Id;
                    // Fire-and-forget: the task is not awaited, so the card renders now without a
                    // favicon and refreshes itself later. The thought id is captured here so the
                    // background task can tell whether the card has moved on to another source.
                    _ = LoadFaviconInBackgroundAsync(domain, thoughtId);
                }
            }
        }

        // Check if hero image should be shown (uses centralized logic including preview image check)
        _heroImageUrl = null;
        if (HeroIcon && ShowIcon && IsThought && SourceThought != null)
        {
            var shouldShowHero = await HeroImageHelper.ShouldShowAsHeroImageAsync(
                SourceThought,
                Settings,
                BrainContext?.Brain,
                CoreBlobStore,
                BrainContext);

            if (shouldShowHero)
            {
                // Reads _faviconUrl, so this must run after the favicon step; a cached favicon
                // takes precedence over the image-request icon for the hero.
                _heroImageUrl = GetIconUrl(largeSize: true);
            }
        }

        // Load attachments
        if ((ShowAttachments || ShowAttachmentCount) && BrainContext != null)
        {
            // _attachments is only replaced when this branch runs; with both attachment flags off
            // or no BrainContext it keeps whatever the last load left.
            var attachments = await BrainContext.GetAttachmentsForDisplayAsync(Source.Id, Source.SourceType);
            _attachments = attachments ?? new List<Attachment>();
        }

        // Load notes
        _notesHtml = null;
        if (ShowNotes && BrainContext != null)
        {
            var (markdown, name, modTime) = await BrainContext.GetMarkdownForNotesAsync(Source.Id, Source.SourceType);
            if (!string.IsNullOrEmpty(markdown))
            {
                // Drops a first heading that repeats the name, since the card already shows the
                // name above the notes.
                markdown = NoteExportUtilities.RemoveLeadingTitleHeading(markdown, Source.CleanedUpName);

                if (!FullNotes)
                {
                    // Preview cleanup runs before the line limit so blank runs do not use up the
                    // NotesMaxLines budget.
                    markdown = CleanupNotesForPreview(markdown);
                }

                // Check filtering options
                bool wasFiltered = false;

                // Filter by lines first (if specified)
                if (NotesMaxLines > 0)
                {
                    // The index is of the Nth newline, so the kept text holds exactly
                    // NotesMaxLines lines; with NotesMaxLines 3 and text "a\nb\nc\nd" the cut
                    // leaves "a\nb\nc". Text with fewer newlines returns -1 and is left whole, so
                    // no ellipsis is added.
                    int newlineIndex = FindNthNewline(markdown, NotesMaxLines);
                    if (newlineIndex >= 0 && newlineIndex < markdown.Length)
                    {
                        markdown = markdown.Substring(0, newlineIndex);
                        wasFiltered = true;
                    }
                }

                // Filter by characters (cut at next newline after limit)
                if (NotesMaxCharacters > 0 && markdown.Length > NotesMaxCharacters)
                {
                    // The character cut never splits a line: it searches for a newline from
                    // position NotesMaxCharacters on, so with a limit of 100 and the next newline
                    // at 130, 130 characters are kept. If no newline follows, the text stays whole
                    // but is still marked filtered and gets the ellipsis.
                    int nextNewline = markdown.IndexOf('\n', NotesMaxCharacters);
                    if (nextNewline >= 0)
                    {
                        markdown = markdown.Substring(0, nextNewline);
                    }
                    wasFiltered = true;
                }

                // Add ellipsis if filtered
                if (wasFiltered)
                {
                    // If we're inside a code fence (odd number of fence lines) and about to
                    // emit an ellipsis line, close the fence first. Otherwise CommonMark treats
                    // the rest of the card as unclosed code.
                    var fenceCount = 0;
                    // Counts every line that starts with a fence after leading whitespace, so an
                    // odd count means the trimmed text ends inside an open code block.
                    foreach (var line in markdown.Split('\n'))
                    {
                        var trimmed = line.TrimStart();
                        if (trimmed.StartsWith("```"))
                        {
                            fenceCount++;
                        }
                    }

                    // TrimEnd runs before the ellipsis so it sits on the last visible text, not
                    // after trailing blank lines; the closing fence then goes on its own line
                    // after it.
                    markdown = markdown.TrimEnd() + "…";
                    if (fenceCount % 2 != 0)
                    {
                        markdown += "\n```";
                    }
                }

                // Convert to HTML for safe rendering (with relative URLs for local blob storage)
                var brainId = BrainContext?.Brain?.Id ?? Guid.Empty;
                _notesHtml = await MarkdownToHtmlConverter.ConvertMarkdownToHtml(
                    markdown,
                    imageDirOfHtmlFile: ".data/md-images/",
                    urlPrefix: $"{VC.ResourcePrefix}/notes-image-request/{brainId}/");
            }
        }

        // Load tags (only applies to thoughts)
        _tags = new List<Thought>();
        if (ShowTags && IsThought && BrainContext != null)
        {
            // _tags is cleared above and only filled in this branch, so a link or a card
            // without context shows no tags.
            var tags = await BrainContext.GetThoughtTagsAsync(SourceThought.Id);
            _tags = tags ?? new List<Thought>();
        }

        // Load type thought
        if (ShowType && IsThought && SourceThought?.TypeId != null && BrainContext != null)
        {
            var typeResponse = await BrainContext.GetThoughtAsync(SourceThought.TypeId.Value);
            _typeThought = typeResponse?.Thought;
        }
        else
        {
            _typeThought = null;
        }

        // Load last modifier via optimized GetModificationLogs (single date lookup, no cache loading)
        // Check shared cache first to avoid re-fetching for every card in a list
        _lastModifierUser = null;
        if (ShowLastModifier && BrainContext != null)
        {
            // Requests only the newest log entry; the first element is taken as the last
            // modification.
            var logsResponse = await BrainContext.GetModificationLogsAsync(Source.Id, 1, true);
            if (logsResponse?.Item?.Count > 0)
            {
                var lastModLog = logsResponse.Item[0];
                // An empty user id is skipped, leaving the overlay hidden.
                if (lastModLog.UserId != Guid.Empty)
                {
                    if (SharedBrainUserCache != null && SharedBrainUserCache.TryGetValue(lastModLog.UserId, out var cachedUser))
                    {
                        _lastModifierUser = cachedUser;
                    }
                    else
                    {
                        _lastModifierUser = await BrainContext.GetBrainUserAsync(lastModLog.UserId);
                        if (_lastModifierUser != null && SharedBrainUserCache != null)
                        {
                            // Only successful lookups are written to the shared cache, so a
                            // missing user is fetched again by the next card that needs it.
                            SharedBrainUserCache[lastModLog.UserId] = _lastModifierUser;
                        }
                    }
                }
            }
        }

        _isLoading = false;
    }

    /// <summary>
    /// Loads a favicon for the given domain in the background and updates the card once resolved.
    /// </summary>
    private async Task LoadFaviconInBackgroundAsync(string domain, Guid thoughtId)
    {
        try
        {
            var faviconUrl = await FaviconManager.GetFaviconAsync(domain, saveFavicon: false);

            // Check card is still showing the same thought before refreshing
            if (!string.IsNullOrEmpty(faviconUrl)
                && SourceThought != null
                && SourceThought.Id == thoughtId)
            {
                _faviconUrl = faviconUrl;
                // Runs outside the render cycle, so the re-render is marshalled through
                // InvokeAsync onto the renderer's context.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sets colors for background, foreground (label), and subtitle (count)
    /// </summary>
    private void SetColors()
    {
        if (InteractionContext?.ContentAreaTheme != null)
        {
            var theme = InteractionContext.ContentAreaTheme;
            var backgroundColor = theme.BackgroundColor;
            _backgroundColor = $"rgb({backgroundColor.Red}, {backgroundColor.Green}, {backgroundColor.Blue})";

            // Foreground color: use ParagraphType.Other font color for label text
            var foregroundColor = theme.GetFontColor(ParagraphType.Other) ?? theme.TextColor;
            _foregroundColor = $"rgb({foregroundColor.Red}, {foregroundColor.Green}, {foregroundColor.Blue})";

            // Subtitle color: use ParagraphType.Subtitle font color for count text
            var subtitleColor = theme.GetFontColor(ParagraphType.Subtitle) ?? theme.TextColor;
            _subtitleColor = $"rgb({subtitleColor.Red}, {subtitleColor.Green}, {subtitleColor.Blue})";
        }
        else
        {
            // Clear colors when theme is not available - prevents showing old colors from previous thought
            _backgroundColor = null;
            _foregroundColor = null;
            _subtitleColor = null;
        }
    }

    private string GetIconUrl(bool largeSize = false)
    {
        // Both are needed: the image request id is built from the client id on the interaction
        // context.
        if (Source == null || InteractionContext == null)
        {
            return null;
        }

        // If favicon is loaded from bookmark FavIconUrl, use it
        if (!string.IsNullOrEmpty(_faviconUrl))
        {
            return _faviconUrl;
        }

        // For thoughts with icons, use the image-request endpoint (same as node cards)
        // This leverages existing caching and doesn't require loading entire attachments
        if (IsThought && SourceThought != null && SourceThought.WillHaveIcon())
        {
            var requestId = ImageRequestManager.GetImageRequestId(
                InteractionContext.ClientInfo.ClientId,
                SourceThought.IconImageRequest,
                Settings?.BrainVisibility ?? BrainVisibility.Private);

            // The size segment is part of the URL, so the small and large icons of the same
            // thought are separate requests.
            var size = largeSize ? ImageRequestManager.LARGE_ICON_SIZE : ImageRequestManager.SMALL_ICON_SIZE;
            return $"{VC.ResourcePrefix}/image-request/{requestId}/{size}";
        }

        // No icon available
        return null;
    }

    private string GetHeroTitle()
    {
        if (HeroIcon && ShowNameOnHero)
        {
            return Source?.CleanedUpName;
        }
        return null;
    }

    private string GetHeroSubtitle()
    {
        if (HeroIcon && ShowNameOnHero && ShowLabel)
        {
            return GetLabel();
        }
        return null;
    }

    private string GetLabelValue()
    {
        if (IsThought && SourceThought != null)
        {
            return SourceThought.CachedLabel;
        }
        else if (SourceLink != null)
        {
            return SourceLink.Name;
        }
        return null;
    }

    private string GetLabel()
    {
        if (!ShowLabel)
            return null;

        var labelValue = GetLabelValue();

        // When type and label are both enabled, suppress label if it matches the type name
        // (happens when Smart Source Selection promotes a space-count label to the card slot)
        if (ShowType && _typeThought != null && !string.IsNullOrEmpty(labelValue)
            && string.Equals(labelValue, _typeThought.CleanedUpName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return labelValue;
    }

    private string GetModificationDateDisplay()
    {
        var dateTime = ModificationDateOverride ?? Source?.ModificationDateTime;

        if (!dateTime.HasValue)
            return null;

        var localDateTime = dateTime.Value.ToLocalTime();

        if (UseAbsoluteDate)
        {
            // Format: Jan 12, 4:20 PM — non-breaking space prevents splitting into separate lines
            var datePart = localDateTime.ToString("M").Replace(" ", "\u00A0");
            var timePart = localDateTime.ToString("t").Replace(" ", "\u00A0");
            return $"{datePart}, {timePart}";
        }
        else
        {
            // Relative text such as "5 minutes ago" is produced from local time.
            return CoreUtilities.FormatTimeAgo(localDateTime, Localizer, "ThoughtOrLinkCard");
        }
    }

    private HeroPosition GetHeroPosition()
    {
        // ForceHeroOnTop overrides both settings
        if (ForceHeroOnTop)
        {
            return HeroPosition.Top;
        }

        // When hero + notes are both shown, keep hero on top — a left/right hero
        // competes with notes for horizontal space and looks broken in tightly
        // laid-out cells (e.g. the kanban column cards).
        if (HeroIcon && FullNotes)
        {
            return HeroPosition.Top;
        }

        return HeroPosition.Left;
    }

    private bool HasContentSectionContent()
    {
        // Uses the loaded data, so this is only accurate after OnParametersSetAsync has filled
        // _attachments and _notesHtml.
        return (ShowAttachments && _attachments.Count > 0) ||
               (ShowNotes && !string.IsNullOrEmpty(_notesHtml));
    }

    private async Task HandleClickAsync()
    {
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync(Source);
        }
        else if (!DisableDefaultClick && BrainContext != null)
        {
            // On phone, thought name clicks open edit mode (activation handled later)
            if (VenusSession.IsPhoneUser && IsThought && SourceThought != null
                && SourceThought.Id == BrainContext.ActiveThought?.Id
                && InteractionContext != null)
            {
                await InteractionContext.RequestEditMode("thought-name");
                return;
            }

            try
            {
                if (IsThought && SourceThought != null)
                {
                    await BrainContext.ActivateThoughtOrLinkAsync((IAttachmentSource)SourceThought);
                }
                else if (SourceLink != null)
                {
                    await BrainContext.ActivateThoughtOrLinkAsync((IAttachmentSource)SourceLink);
                }
            }
            catch (Exception e) when (e is PrivateThoughtException or NonExistantThoughtException)
            {
                VenusSession.DisplayAlert(Localizer["UserAlert.ThoughtNotFound"]);
            }
        }
    }

    private Task HandleContextMenuCommandAsync(string commandId)
    {
        _contextPopover?.HidePopover();
        return Task.CompletedTask;
    }

    private async Task<bool> HandleAttachmentClickAsync(Attachment attachment, bool ctrlPressed, bool shiftPressed)
    {
        // Single click: navigate to the card's source (thought or link)
        // Ctrl+click: open attachment directly
        if (ctrlPressed || shiftPressed)
        {
            return false; // Let AttachmentControl handle it (opens file/URL)
        }

        await HandleClickAsync();
        return true; // Prevent AttachmentControl's default behavior
    }

    // Renders the name + icon + label + attachment count metadata block. Used both as the
    // section-one content (two-section layout) and inlined before the notes/attachments
    // content in single-section layout.
    private RenderFragment RenderMetadataSection() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-2 text-vusr-text-primary");

        // Icon row - show when hero icon is disabled OR hero icon is enabled but falls back to small icon
        if (ShowIcon && (IconOnOwnRow || (HeroIcon && string.IsNullOrEmpty(_heroImageUrl))))
        {
            var iconUrl = GetIconUrl();
            if (iconUrl != null)
            {
                builder.OpenElement(2, "div");
                builder.OpenElement(3, "img");
                builder.AddAttribute(4, "src", iconUrl);
                builder.AddAttribute(5, "class", "w-12 h-12 rounded object-cover");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Name row (skip when hero will show name, i.e. ShowNameOnHero is true)
        if (!HeroIcon || !ShowNameOnHero)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex items-center gap-2");
            if (ShowIcon && !IconOnOwnRow)
            {
                var iconUrl = GetIconUrl();
                // The inline icon is suppressed only when a hero image actually loaded, so it
                // never duplicates the hero.
                if (iconUrl != null && (!HeroIcon || string.IsNullOrEmpty(_heroImageUrl)))
                {
                    builder.OpenElement(8, "img");
                    builder.AddAttribute(9, "src", iconUrl);
                    builder.AddAttribute(10, "class", "w-6 h-6 rounded flex-shrink-0 object-cover");
                    builder.CloseElement();
                }
            }
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "font-semibold text-base");
            builder.AddAttribute(13, "style", "overflow-wrap: anywhere; " + GetNameStyle());
            builder.AddContent(14, Source?.CleanedUpName);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Type row
        if (ShowType && _typeThought != null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "flex gap-1 flex-wrap overflow-hidden");
            builder.OpenComponent<ContentAreaThoughtControl>(17);
            builder.AddComponentParameter(18, "Thought", _typeThought);
            builder.AddComponentParameter(19, "BrainSettings", Settings);
            builder.AddComponentParameter(20, "ClientId", InteractionContext?.ClientInfo?.ClientId ?? Guid.Empty);
            builder.AddComponentParameter(21, "CanWrite", false);
            builder.AddComponentParameter(22, "Truncate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Label + Modification date + Attachment count row
        // (label is left out here when the hero shows it as an overlay)
        var hasLabel = ShowLabel && !string.IsNullOrEmpty(GetLabel()) && (!HeroIcon || !ShowNameOnHero);
        var hasModDate = ShowModificationDate;
        var hasAttachmentCount = ShowAttachmentCount && _attachments.Count > 0;
        if (hasLabel || hasModDate || hasAttachmentCount)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "flex items-center gap-2 text-sm text-vusr-text-secondary flex-wrap");
            if (hasLabel)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "style", GetLabelStyle());
                builder.AddContent(27, GetLabel());
                builder.CloseElement();
            }
            if (hasModDate)
            {
                builder.OpenElement(28, "span");
                builder.AddContent(29, GetModificationDateDisplay());
                builder.CloseElement();
            }
            if (hasAttachmentCount)
            {
                builder.OpenElement(30, "span");
                builder.AddMarkupContent(31, "<i class=\"fas fa-paperclip mr-1\"></i>");
                builder.AddContent(32, _attachments.Count);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Tags row (from organization links)
        if (ShowTags && _tags.Count > 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "flex gap-1 flex-wrap");
            // At most five tags are drawn; the rest are summed into the "+N" badge, for example
            // eight tags give five plus "+3".
            foreach (var tag in _tags.Take(5))
            {
                builder.OpenComponent<ContentAreaThoughtControl>(35);
                builder.AddComponentParameter(36, "Thought", tag);
                builder.AddComponentParameter(37, "BrainSettings", Settings);
                builder.AddComponentParameter(38, "ClientId", InteractionContext?.ClientInfo?.ClientId ?? Guid.Empty);
                builder.AddComponentParameter(39, "CanWrite", false);
                builder.AddComponentParameter(40, "Truncate", true);
                builder.CloseComponent();
            }
            if (_tags.Count > 5)
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "px-2 py-0.5 text-xs rounded-tl-lg rounded-br-lg border border-vusr-border");
                builder.AddContent(43, "+");
                builder.AddContent(44, _tags.Count - 5);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    // Renders the notes + attachments section. Used both as the content-section slot
    // (two-section layout) and inlined after metadata in single-section layout.
    private RenderFragment RenderContentSection() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-3 mt-2");

        // Attachments section
        if (ShowAttachments && _attachments.Count > 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex flex-col");
            // Zero or less means no limit; with a limit of 3 and 7 attachments, 3 show and "(+4
            // …)" follows.
            int displayCount = MaxAttachmentsToShow > 0
                ? Math.Min(MaxAttachmentsToShow, _attachments.Count)
                : _attachments.Count;
            int hiddenCount = _attachments.Count - displayCount;
            foreach (var attachment in _attachments.Take(displayCount))
            {
                builder.OpenComponent<AttachmentControl>(4);
                builder.AddComponentParameter(5, "Attachment", attachment);
                builder.AddComponentParameter(6, "BrainContext", BrainContext);
                builder.AddComponentParameter(7, "UseCompactLayoutOverride", (bool?)true);
                // Read without a null check, unlike other uses of InteractionContext in this
                // class.
                builder.AddComponentParameter(8, "ContentAreaTheme", InteractionContext.ContentAreaTheme);
                builder.AddComponentParameter(9, "AttachmentsViewModeOverride", (AttachmentsViewMode?)AttachmentsViewMode.Grid);
                builder.AddComponentParameter(10, "DisableContextMenu", DisableContextMenu);
                builder.AddComponentParameter(11, "OnAttachmentClicked", new Func<Attachment, bool, bool, Task<bool>>(HandleAttachmentClickAsync));
                builder.CloseComponent();
            }
            if (hiddenCount > 0)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "text-xs text-vusr-text-secondary");
                builder.AddContent(14, "(+");
                builder.AddContent(15, hiddenCount);
                builder.AddContent(16, " ");
                builder.AddContent(17, hiddenCount == 1 ? Localizer["ThoughtOrLinkCard.More"] : Localizer["ThoughtOrLinkCard.MoreAttachments"]);
                builder.AddContent(18, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Notes preview section (skip when backing store doesn't exist)
        if (ShowNotes && !string.IsNullOrEmpty(_notesHtml))
        {
            // Inject QuillJS theme CSS scoped to the notes container, plus card-level overrides
            builder.AddContent(19, GetNotesThemeCss());
            builder.OpenElement(20, "style");
            builder.AddContent(21, (MarkupString)GetNotesCardOverrideStyles());
            builder.CloseElement();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "id", _notesContainerId);
            builder.AddAttribute(24, "class", GetNotesContainerClass());
            builder.AddAttribute(25, "style", GetNotesContainerStyle());
            builder.AddContent(26, (MarkupString)_notesHtml);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private string GetNameStyle()
    {
        // Apply foreground color to the name text (style provides the property, caller provides context)
        if (string.IsNullOrEmpty(_foregroundColor))
            return "";
        return $"color: {_foregroundColor};";
    }

    private string GetOverlayStyle()
    {
        // Apply theme colors to the overlay badge
        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(_backgroundColor))
        {
            // Use 50% opacity background
            var semiTransparentBg = _backgroundColor.Replace("rgb(", "rgba(").Replace(")", ", 0.5)");
            sb.Append($"background-color: {semiTransparentBg};");

            // Border: tint of the subtitle color
            // Fallback to foreground color if subtitle color not available
            var borderColor = !string.IsNullOrEmpty(_subtitleColor) ? _subtitleColor : _foregroundColor;
            if (!string.IsNullOrEmpty(borderColor))
            {
                // Convert RGB to RGBA with 15% opacity for subtle tint
                var tintedBorder = borderColor.Replace("rgb(", "rgba(").Replace(")", ", 0.15)");
                sb.Append($"border-color: {tintedBorder};");
            }
        }

        // Overlay text: use subtitle color when available
        if (!string.IsNullOrEmpty(_subtitleColor))
        {
            sb.Append($"color: {_subtitleColor};");
        }

        return sb.ToString();
    }

    private string GetLabelStyle()
    {
        // Apply subtitle color to the label text when not on hero image
        if (string.IsNullOrEmpty(_subtitleColor))
            return "";
        return $"color: {_subtitleColor};";
    }

    private string GetNotesContainerClass()
    {
        var classes = new StringBuilder("max-w-none");

        if (FullNotes)
        {
            // Full notes: scroll when content exceeds max-height
            classes.Append(" overflow-auto");
        }
        else
        {
            // Preview notes: snippet with line-clamp
            classes.Append($" line-clamp-{NotesPreviewLines}");
        }

        return classes.ToString();
    }

    private string GetNotesContainerStyle()
    {
        // Full notes: constrain height to 50vh, then scroll
        if (FullNotes)
        {
            return "max-height: 50vh;";
        }
        return "";
    }

    /// <summary>
    /// Finds the position of the Nth newline character in the text.
    /// Returns -1 if the text contains fewer than n newlines.
    /// </summary>
    private int FindNthNewline(string text, int n)
    {
        // Zero or negative n, and empty text, give -1 so callers treat it as "no cut".
        if (n <= 0 || string.IsNullOrEmpty(text))
        {
            return -1;
        }

        int count = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                count++;
                if (count >= n)
                {
                    return i;
                }
            }
        }
        return -1; // Not enough newlines
    }

    /// <summary>
    /// Collapses runs of blank lines to a single blank line and drops leading blank lines.
    /// </summary>
    private string CleanupNotesForPreview(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
        {
            return markdown;
        }

        var lines = markdown.Split('\n');
        var result = new List<string>();
        // Starting as true makes blank lines at the very start get dropped, like any blank after
        // another blank.
        bool prevWasBlank = true; // trim leading blanks

        foreach (var line in lines)
        {
            bool isBlank = string.IsNullOrWhiteSpace(line);
            if (isBlank)
            {
                // Preserve a single blank line; skip consecutive blanks
                if (!prevWasBlank)
                {
                    result.Add(line);
                }
            }
            else
            {
                result.Add(line);
            }
            prevWasBlank = isBlank;
        }

        return string.Join('\n', result);
    }

    /// <summary>
    /// Returns QuillJS theme CSS scoped to the notes container.
    /// </summary>
    private MarkupString GetNotesThemeCss()
    {
        if (InteractionContext?.ContentAreaTheme == null)
        {
            return new MarkupString("");
        }

        return MarkdownToHtmlConverter.GetQuillCssHeader(
            InteractionContext.ContentAreaTheme,
            "#" + _notesContainerId,
            null, 1.0, null, true);
    }

    /// <summary>
    /// Card-level overrides on top of the shared QuillJS theme CSS: they remove
    /// leading/trailing whitespace in the notes content, tighten block spacing and
    /// optionally scale headings. The rules are ID-prefixed and use !important so
    /// they win over the theme's own rules.
    /// </summary>
    private string GetNotesCardOverrideStyles()
    {
        var sb = new StringBuilder();

        // Remove leading/trailing empty space from notes markdown content.
        // This is a card-level concern, not part of the standard theme CSS.
        sb.AppendLine($"#{_notesContainerId} > *:first-child {{ margin-top: 0 !important; }}");
        sb.AppendLine($"#{_notesContainerId} > *:last-child {{ margin-bottom: 0 !important; }}");

        // Keep paragraphs, lists, quotes, and code close together in compact preview cards.
        sb.AppendLine($"#{_notesContainerId} p, #{_notesContainerId} ul, #{_notesContainerId} ol, #{_notesContainerId} blockquote, #{_notesContainerId} pre {{ margin-top: 4px !important; margin-bottom: 4px !important; }}");

        // Headings need more top margin to stand out from the preceding content.
        // Always fixed at 8px top / 4px bottom, regardless of FullNotes.
        sb.AppendLine($"#{_notesContainerId} h1, #{_notesContainerId} h2, #{_notesContainerId} h3, #{_notesContainerId} h4, #{_notesContainerId} h5, #{_notesContainerId} h6 {{ margin-top: 8px !important; margin-bottom: 4px !important; }}");

        // Optional heading size override via NotesHeadingScale parameter.
        // 0 = disabled (keep the theme's heading sizes), or provide a multiplier
        if (NotesHeadingScale > 0)
        {
            var scale = NotesHeadingScale;
            // With the default scale 0.5, h1 is 1.625em, h2 1.25em and h3 1.125em; h4 to h6 are
            // pinned to 1em.
            var h1Size = 1.0 + (1.25 * scale);
            var h2Size = 1.0 + (0.5 * scale);
            var h3Size = 1.0 + (0.25 * scale);
            sb.AppendLine($"#{_notesContainerId} h1 {{ font-size: {h1Size.ToCss()}em !important; }}");
            sb.AppendLine($"#{_notesContainerId} h2 {{ font-size: {h2Size.ToCss()}em !important; }}");
            sb.AppendLine($"#{_notesContainerId} h3 {{ font-size: {h3Size.ToCss()}em !important; }}");
            sb.AppendLine($"#{_notesContainerId} h4 {{ font-size: 1em !important; }}");
            sb.AppendLine($"#{_notesContainerId} h5 {{ font-size: 1em !important; }}");
            sb.AppendLine($"#{_notesContainerId} h6 {{ font-size: 1em !important; }}");
        }

        return sb.ToString();
    }
}
