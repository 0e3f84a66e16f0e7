/*
 * Renders the backlinks of the current thought as themed HTML under a note, with a spinner until
 * content is ready. A change of thought, brain or graph, a reload of brain settings, or evicted
 * data cancels any running search and starts a background task. That task takes cached backlinks
 * markdown or generates and caches it, then turns it into HTML through an offscreen document and
 * re-renders. When mention recognition is on, it then scans each line for thought names and
 * renders a second time with those spans marked. JavaScript helpers send mention clicks and
 * external link clicks back to the JSInvokable methods through a shared DotNetObjectReference.
 */
using Keza.Model;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Text;
using WelreLio.Client;
using WelreLio.Client.Notes;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Services;
using Ixlerio.View;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Subscribes to context events in Initialize and unsubscribes in Dispose. Each search runs off
    /// the render thread and returns to it through InvokeAsync.
    /// </summary>
    public class BacklinksControl : VenusComponentBase, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls." + nameof(BacklinksControl));

        /// <summary>
        /// Holds one note's content with the brain, source and type it belongs to, plus a UTC
        /// timestamp of the last write.
        /// </summary>
        private class SavedNotesInfo
        {
            public Guid SourceId { get; private set; }
            public Guid BrainId { get; private set; }
            public EntityType SourceType { get; private set; }
            public string NotesContent { get; private set; }
            public DateTime SavedTime { get; private set; }   // in UTC

            public SavedNotesInfo(Guid brainId, Guid sourceId, EntityType sourceType, string notesContent)
            {
                BrainId = brainId;
                SourceId = sourceId;
                SourceType = sourceType;
                NotesContent = notesContent;
                SavedTime = DateTime.UtcNow;
            }

            /// <summary>
            /// Replaces the content and resets SavedTime, so SavedTime marks the latest write and
            /// not the creation.
            /// </summary>
            public void Update(string notesContent)
            {
                NotesContent = notesContent;
                SavedTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Appended after the theme CSS in GetHeader. It removes blockquote borders and margins and
        /// indents blockquotes by 2em inside the backlinks section.
        /// </summary>
        private string _extraCss = """
            .backlinks-section-div { padding: 0rem; background-color: transparent; }
            .backlinks-section-div blockquote { border-left: none; padding: 0; margin-left: 2em; margin-top: 0; margin-bottom: 0; }
            """;

        // Cancellation sources of the ongoing backlink searches
        private ConcurrentDictionary<Guid, CancellationTokenSource> _cancellationTokens = new();

        /// <summary>
        /// Renders nothing unless ShowBacklinks is on and background tasks are enabled. The header
        /// style block always comes first. The spinner stays up until _backlinksHtml holds a
        /// non-empty string.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (InteractionContext.BrainSettings.ShowBacklinks && !BackendPlatformInfo.DisableBackgroundTasks)
            {
                __builder.AddContent(0, GetHeader());
            if (!String.IsNullOrEmpty(_backlinksHtml))
            {
                    __builder.OpenElement(1, "div");
                    __builder.AddAttribute(2, "id", "backlinks-section");
                    __builder.AddAttribute(3, "class", "backlinks-section-div select-text");
                // MarkupString inserts the generated HTML as raw markup without encoding it.
                __builder.AddContent(4, new MarkupString(_backlinksHtml));
                    __builder.CloseElement();
            }
            else
            {
                    __builder.OpenComponent<Spinner>(5);
                    __builder.CloseComponent();
            }
            }
        }

        /// <summary>
        /// Selector root that GetHeader passes to the theme so its CSS is scoped to the backlinks
        /// container.
        /// </summary>
        private const string NORMAL_CLASS = """backlinks-section-div""";

        [Inject]
        private IUrlOpener UrlOpener { get; set; }

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; }

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; }

        [Inject]
        private VulcanConfiguration VC { get; set; }

        [Inject]
        private VulcanJS VulcanJS { get; set; }

        [Inject]
        private VenusJS VenusJS { get; set; }

        [Parameter]
        public NoteType NoteType { get; set; }

        [Inject]
        private ILocalizer Localizer {  get; set; }

        [Parameter]
        public Guid ThoughtId { get; set; }

        [Parameter]
        public Guid BrainId { get; set; }

        [Parameter]
        public ThoughtGraph ThoughtGraph { get; set; }

        [Parameter]
        public Theme NoteTheme { get; set; }

        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        private BrainContext BrainContext { get { return InteractionContext.BrainContext; } }

        /// <summary>
        /// Passed both to the cache lookup and to the generator, so cached markdown is reused only
        /// for the same value of this flag.
        /// </summary>
        private bool HidePrivateBacklinksAndUnlinkedMentions { get; set; }

        private SortMethod ThoughtSortMethod => InteractionContext.BrainSettings.ThoughtSortMethod;

        /// <summary>
        /// Targets recognized-text spans whose data-thought-id equals this thought, fading their
        /// underline to 30% and removing the pointer cursor. With an empty ThoughtId no rule is
        /// emitted.
        /// </summary>
        private string _selfMentionCss { get {
                if (ThoughtId != Guid.Empty)
                    return $$$"""span.recognized-text[data-thought-id="{{{ThoughtId}}}"] { text-decoration-color: color-mix(in srgb, currentColor 30%, transparent) !important; cursor: default !important; }""";
                else
                    return "";
            } }

        private DotNetObjectReference<BacklinksControl> _objRef;

        /// <summary>
        /// Called from script registered by addClickHandlerToRecognizedText. Strings that do not
        /// parse as a GUID are ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnRecognizedTextClicked(string thoughtId)
        {
            if (Guid.TryParse(thoughtId, out Guid id))
            {
                await BrainContext.ActivateThoughtAsync(id, true, true);
            }
        }

        [JSInvokable]
        public async Task OnExternalLinkClicked(string url)
        {
            // The internal preview is used only on the Deku platform when the user setting asks
            // for it. Otherwise the URL goes to UrlOpener, which gets the same-target setting.
            if (BackendPlatformInfo.IsDeku && ClientInfo.UserSettings.OpenUrlAttachmentsInInternalBrowser)
                     await InteractionContext.PreviewUrlInContentArea(url);
            else
                     await UrlOpener.OpenUrlAsync(url, InteractionContext.BrainSettings.OpenUrlsInSameTarget);
        }

        /// <summary>
        /// One offscreen document is reused by every search. Each run overwrites its first section
        /// with the new markdown.
        /// </summary>
        private OffscreenKezaOrganizer _metaKezaOrganizer;
        private Document _metaDoc => _metaKezaOrganizer.Document;

        /// <summary>
        /// _objRef must exist before any search runs, because the search passes it to the script
        /// helpers. Dispose removes all four handlers subscribed here.
        /// </summary>
        protected override void Initialize()
        {
            _objRef = DotNetObjectReference.Create(this);
            _metaKezaOrganizer = new OffscreenKezaOrganizer(new OffscreenKezaWrapperView());
            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
            InteractionContext.DataEvicted += DataEvictedHandlerAsync;
            InteractionContext.BrainContext.OnUninitialized += BrainContextUninitializedHandler;
            InteractionContext.BrainContext.BrainSettingsReloaded += BrainSettingsReloadedHandler;
        }

        /// <summary>
        /// Restarts the search without clearing _backlinksHtml, so the previous backlinks stay
        /// visible instead of the spinner while the new ones are built.
        /// </summary>
        private void BrainSettingsReloadedHandler(object sender, EventArgs e)
        {
            if (ThoughtId != Guid.Empty && ThoughtGraph != null)
                StartSearchForBacklinks(ThoughtId, EntityType.Thought, ThoughtGraph, true);

        }

        /// <summary>
        /// Only starts the background search and returns at once, so the event raiser does not wait
        /// for the backlinks to be generated.
        /// </summary>
        private Task DataEvictedHandlerAsync(object sender, DataChangedEventArgs args)
        {
            if (ThoughtId != Guid.Empty && ThoughtGraph != null)
                StartSearchForBacklinks(ThoughtId, EntityType.Thought, ThoughtGraph, true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Last parameter values seen, compared in OnParametersSet to detect real changes.
        /// </summary>
        private Guid _prevThoughtId;
        private Guid _prevBrainId;
        private ThoughtGraph _prevThoughtGraph;

        /// <summary>
        /// A re-render with the same ThoughtId, BrainId and graph instance does nothing. Any change
        /// clears the HTML so the spinner shows, and then restarts the search.
        /// </summary>
        protected override void OnParametersSet()
        {
            bool thoughtIdChanged = _prevThoughtId != ThoughtId;
            bool brainIdChanged = _prevBrainId != BrainId;
            bool thoughtGraphChanged = !Equals(_prevThoughtGraph, ThoughtGraph); //ThoughtGraph is not IEquatable<ThoughtGraph> so use Equals instead of !=

            if (thoughtIdChanged || brainIdChanged || thoughtGraphChanged)
            {
                _prevThoughtId = ThoughtId;
                _prevBrainId = BrainId;
                _prevThoughtGraph = ThoughtGraph;

                _backlinksHtml = null;

                StartSearchForBacklinks(ThoughtId, EntityType.Thought, ThoughtGraph, true);
            }
        }


        /// <summary>
        /// Re-renders so cascading changes, such as the ShowBacklinks setting, are applied.
        /// </summary>
        private void CascadingStateChangeHandler(object sender, EventArgs e)
        {
            this.StateHasChanged();
        }

        private string? _backlinksHtml;

        /// <summary>
        /// Runs after every render that has content, not only the first one, so links in freshly
        /// rendered markup are made keyboard selectable again.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!String.IsNullOrEmpty(_backlinksHtml))
            {
                await VulcanJS.VulcanUtilsInvokeVoidAsync("addKeyboardSelectableToMentionLinks", ".mentions-section", ThoughtId.ToString());
                await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
            }
        }

        /// <summary>
        /// Stops any running search once the brain context is torn down.
        /// </summary>
        private void BrainContextUninitializedHandler(object sender, EventArgs e)
        {
            CancelOngoingProcess();
        }
        /// <summary>
        /// Cancels every earlier search, registers a new cancellation source and runs the work on
        /// the thread pool. The work checks cancellation after each slow step, so a superseded
        /// search returns without writing HTML.
        /// </summary>
        private void StartSearchForBacklinks(Guid sourceId, EntityType sourceType, ThoughtGraph graph, bool runAsync)
        {
            CancelOngoingProcess();

            // A fresh key per search lets CancelOngoingProcess reach every source still
            // registered.
            var cancellationTokenSourceId = Guid.NewGuid();

            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokens[cancellationTokenSourceId] = cancellationTokenSource;


            Task.Run(async () =>
            {
                // A second call within these 300 ms cancels this run, which then stops at the
                // check below before doing any work.
                await Task.Delay(300); // Otherwise rendering seems to happen twice

                if (cancellationTokenSource.IsCancellationRequested)
                    return;

                // Avoid needlessly regenerating backlinks if we have previously rendered backlinks for this thought
                if (!BrainContext.TryGetCachedBacklinksMarkdown(sourceId, this.HidePrivateBacklinksAndUnlinkedMentions, ThoughtSortMethod, out var linksMarkDown))
                {
                    // Drops entries older than five minutes. For example, a thought linked six
                    // minutes ago is removed, while one linked two minutes ago stays and is
                    // excluded from the unlinked mentions.
                    var recentCutoff = DateTime.UtcNow - TimeSpan.FromMinutes(5);
                    var excludedIds = InteractionContext.RecentlyLinkedMentionSourceThoughtIds;
                    Guid[] mentionExcludedThoughtIds;
                    // Locks the shared dictionary so the pruning and the key snapshot are taken
                    // together.
                    lock (excludedIds)
                    {
                        var recentIds = excludedIds.Where(kv => kv.Value < recentCutoff).Select(kv => kv.Key).ToList();
                        foreach (var id in recentIds) excludedIds.Remove(id);
                        mentionExcludedThoughtIds = excludedIds.Keys.ToArray();
                    }
                    // Fresh markdown is cached under the source id, hide flag and sort method, the
                    // same key used by TryGetCachedBacklinksMarkdown above.
                    linksMarkDown = await LinksAndMentionsHelper.GenerateBacklinksMarkdown(sourceId, BrainContext, Localizer, GetThoughtUrl, HidePrivateBacklinksAndUnlinkedMentions, ThoughtSortMethod, mentionExcludedThoughtIds);
                    BrainContext.CacheBacklinksMarkdown(sourceId, this.HidePrivateBacklinksAndUnlinkedMentions, ThoughtSortMethod, linksMarkDown);
                }
                

                // Generation can take long, so cancellation is checked again before the shared
                // document is touched.
                if (cancellationTokenSource.IsCancellationRequested)
                    return;

                // Only the first section's line range is converted. Image paths under
                // .data/md-images/ are mapped to the notes-image-request URL for this brain.
                _metaDoc.SetSectionText(_metaDoc.FirstSectionId, linksMarkDown);
                _metaDoc.GetSectionRange(_metaDoc.FirstSectionId, false, out var startPos, out var endPos);

                _backlinksHtml = _metaDoc.GetAsHtml(startPos.LogicalLineNumber, endPos.LogicalLineNumber, false, true, null, null, false, NoteTheme, ".data/md-images/", $"{VC.ResourcePrefix}/notes-image-request/{BrainId}/");

                // First render pass without recognized text. InvokeAsync moves StateHasChanged and
                // the script calls onto the renderer's context from this thread-pool task.
                await InvokeAsync(async () =>
                {
                    StateHasChanged(); // Rendering backlinks HTML even without recognized text
                    await VulcanJS.VulcanUtilsInvokeVoidAsync("addKeyboardSelectableToMentionLinks", ".mentions-section", ThoughtId.ToString());
                    await VulcanJS.VulcanUtilsInvokeVoidAsync("addExternalLinkClickHandler", "#backlinks-section", _objRef);
                    await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
                });

                var showUnlinkedMentionsInNote = this.InteractionContext.BrainSettings.ShowUnlinkedMentionsInNote;
                // The second pass runs only when the mentions setting is not None and there is
                // markdown to scan.
                if (showUnlinkedMentionsInNote != NotesMentionedThoughtNamesPreferences.None && !String.IsNullOrEmpty(linksMarkDown))
                {
                    // The 300 ms already waited is subtracted from the animation speed. For
                    // example, 500 gives 200 ms more, and 250 gives no wait. The delay throws if
                    // the token is cancelled, which ends the task.
                    var delayMs = Math.Max(0, (int)InteractionContext.BrainSettings.AnimationSpeed - 300);
                    if (delayMs > 0)
                        await Task.Delay(delayMs, cancellationTokenSource.Token);

                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    var recognizer = new ThoughtTextRecognizer(BrainContext, InteractionContext.GetPhraseCache());
                    recognizer.NotesMentionedThoughtNames = showUnlinkedMentionsInNote;
                    recognizer.IgnoreCommonWords = InteractionContext.BrainSettings.IgnoreCommonWordsInMentions;
                    var recognizedTextInfos = new List<RecognizedTextInfo>();
                    // The range is inclusive of the last line. Cancellation breaks the loop, and
                    // the check after the loop returns before any HTML is built.
                    for (int lineNum = startPos.LogicalLineNumber; lineNum <= endPos.LogicalLineNumber; ++lineNum)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            break;

                        var logicalLine = _metaDoc.GetLogicalLine(lineNum);
                        if (String.IsNullOrWhiteSpace(logicalLine))
                            continue;

                        // Each match keeps its start and end columns on the current line, giving
                        // the positions GetAsHtml uses to mark the span.
                        var (matches, _) = await WelreLio.Client.Notes.TextRecognitionProcessor.RecognizeThoughtMentionsAsync(logicalLine, recognizer, Keza.TextRecognizer.CacheMode.Never, Guid.Empty, cancellationTokenSource.Token);

                        foreach (var match in matches)
                        {
                            recognizedTextInfos.Add(new RecognizedTextInfo(new Ixlerio.Model.TextPosition(lineNum, match.Start), new Ixlerio.Model.TextPosition(lineNum, match.End), match.Phrase, match.Id));
                        }
                    }

                    if (cancellationTokenSource.IsCancellationRequested)
                        return;


                    // The same range is rendered again, this time with the recognized spans passed
                    // in so they are marked in the HTML.
                    _backlinksHtml = _metaDoc.GetAsHtml(startPos.LogicalLineNumber, endPos.LogicalLineNumber, false, true, null, null, false, NoteTheme, ".data/md-images/", $"{VC.ResourcePrefix}/notes-image-request/{BrainId}/", null, false, false, false, false, recognizedTextInfos);

                    // The HTML has been replaced, so mention click handlers and external link
                    // handlers are attached again to the new markup.
                    await InvokeAsync(async () =>
                    {
                        StateHasChanged();
                        await VulcanJS.VulcanUtilsInvokeVoidAsync("addClickHandlerToRecognizedText", "#backlinks-section", ThoughtId.ToString(), _objRef);
                        await VulcanJS.VulcanUtilsInvokeVoidAsync("addExternalLinkClickHandler", "#backlinks-section", _objRef);
                        await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
                    });
                }

            }, cancellationTokenSource.Token).EnableExceptionLogging();
        }

        /// <summary>
        /// Builds a relative link such as brain/&lt;BrainId&gt;/&lt;thought id&gt; for each
        /// backlinked thought.
        /// </summary>
        private string GetThoughtUrl(Thought tht) { return $"brain/{BrainId}/{tht.Id}"; }

        /// <summary>
        /// The theme CSS uses the notes line height setting. Once HTML exists, the inline font
        /// families found in it are appended to the stylesheet href.
        /// </summary>
        private MarkupString GetHeader()
        {
            string css = NoteTheme.GetCSS("." + NORMAL_CLASS, out var fileName, lineHeightOverride: this.InteractionContext.BrainSettings.NotesLineHeight);
            string inlineFontsCss = String.IsNullOrEmpty(_backlinksHtml) ? "" : _metaDoc.GetInlineFontFamilies(_backlinksHtml);
            fileName += inlineFontsCss;
            StringBuilder sb = new StringBuilder();
            sb.Append($"<link rel='stylesheet' href='{fileName}'>\n");
            sb.Append($"<style>\n{css}\n{_extraCss}\n{_selfMentionCss}\n</style>");
            return new MarkupString(sb.ToString());
        }

        /// <summary>
        /// Cancels every registered source and then empties the dictionary. Running tasks keep
        /// their own reference to their source and see the cancellation at their next check.
        /// </summary>
        private void CancelOngoingProcess()
        {
            foreach (var cts in _cancellationTokens.Values)
                cts.Cancel();
            _cancellationTokens.Clear();
        }

        /// <summary>
        /// The BrainContext handlers are removed only when a context is still present. The other
        /// handlers are removed unconditionally.
        /// </summary>
        public void Dispose()
        {
            CancelOngoingProcess();
            _objRef?.Dispose();
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
            InteractionContext.DataEvicted -= DataEvictedHandlerAsync;
            if (InteractionContext.BrainContext != null)
            {
                InteractionContext.BrainContext.OnUninitialized -= BrainContextUninitializedHandler;
                InteractionContext.BrainContext.BrainSettingsReloaded -= BrainSettingsReloadedHandler;
            }
        }

        /// <summary>
        /// Pairs a thought id with the line number where it occurs.
        /// </summary>
        private class LinkInfo
        {
            public Guid Id;
            public int LineNum;

            public LinkInfo(Guid id, int lineNum)
            {
                Id = id;
                LineNum = lineNum;
            }
        }
    }
}
