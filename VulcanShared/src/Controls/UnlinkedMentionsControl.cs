/*
 * Renders the unlinked-mentions section for one thought: text elsewhere in the brain that names
 * the thought without linking to it. A change of parameters, an evicted-data event or a settings
 * reload cancels any running search and starts a new background search. That search takes markdown
 * from the brain's cache or generates it, loads it into an offscreen document and renders it to
 * HTML twice: first as plain text, then with recognized thought names tagged as spans. Spans that
 * mention the thought itself get source-thought and source-line attributes. JavaScript handlers
 * call back into the JSInvokable methods through the object reference created in Initialize, and
 * Dispose cancels searches and removes the event subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Services;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;

namespace VulcanShared.Controls;

public class UnlinkedMentionsControl : Venus.VenusComponentBase, IDisposable
{
	/// <summary>
	/// Used both as the section div's class in BuildRenderTree and as the selector GetHeader scopes
	/// the theme CSS to, so the two literals must stay in step.
	/// </summary>
	private const string NORMAL_CLASS = "unlinked-mentions-section-div";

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
	private Venus.VenusJS VenusJS { get; set; }

	[Inject]
	private ILocalizer Localizer { get; set; }

	/// <summary>
	/// Null or empty means the spinner is shown instead of the section. OnParametersSetAsync nulls
	/// it on a parameter change, and each pass of the background search overwrites it.
	/// </summary>
	private string _unlinkedMentionsHtml;
	/// <summary>
	/// Pairs a thought id with a line number; it is the element type of the list parameter of
	/// StartSearchForUnlinkedMentions, which every shown caller passes empty.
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

	[Parameter]
	public Ixlerio.View.Theme NoteTheme { get; set; }

	[CascadingParameter]
	public IInteractionContext InteractionContext { get; set; }

	// Matches a recognized-text span as emitted by Document.GetAsHtml, capturing its thought id and line number.
	// Strict: a span whose attribute layout differs no longer matches, which makes
	// AttachSourceLocationsToSelfMentions throw instead of silently doing nothing.
	private static readonly Regex RecognizedTextSpanRx = new(@"<span class=""recognized-text"" style=""[^""]*"" data-thought-id=""(?<tid>[^""]+)"" data-line-num=""(?<line>\d+)"" data-offset-start=""\d+"" data-offset-end=""\d+"">", RegexOptions.Compiled);

	[Parameter]
	public NoteType NoteType { get; set; }

	[Parameter]
	public Guid ThoughtId { get; set; }

	[Parameter]
	public Guid BrainId { get; set; }

	// Tracked so OnParametersSetAsync can detect parameter changes and regenerate the unlinked-mentions list.
	private Guid _prevThoughtId;
	private Guid _prevBrainId;
	private WelreLio.Core.Model.Transient.ThoughtGraph _prevThoughtGraph;

	[Parameter]
	public ThoughtGraph ThoughtGraph { get; set; }

	private WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;
	/// <summary>
	/// Never assigned in this class, so it stays false; it is passed to the cache lookup, the cache
	/// store and the generator, which makes it part of the cache key.
	/// </summary>
	private bool HidePrivateBacklinksAndUnlinkedMentions { get; set; }
	private bool ContextSensitiveNames => InteractionContext.BrainSettings.ContextSensitiveThoughtNames;

	// CSS rule emitted into the unlinked-mentions <style> block that mutes mentions of the thought itself.
	// Empty when ThoughtId is unset.
	private string _selfMentionCss =>
		ThoughtId == Guid.Empty
			? ""
			: $"span.recognized-text[data-thought-id=\"{ThoughtId}\"] {{ text-decoration-color: color-mix(in srgb, currentColor 30%, transparent) !important; cursor: default !important; }}";

	/// <summary>
	/// Called from the click handler that the second render pass registers; a value that does not
	/// parse as a GUID is ignored.
	/// </summary>
	[JSInvokable]
	public async Task OnRecognizedTextClicked(string thoughtId)
	{
		if (Guid.TryParse(thoughtId, out var guid))
		{
			await BrainContext.ActivateThoughtAsync(guid, true);
		}
	}

	[JSInvokable]
	public async Task OnSelfMentionContextMenu(string sourceThoughtId, int sourceLineNum, string phrase, double x, double y)
	{
		// Pre-resolve the source thought so the context menu control does not need its own lookup.
		// The menu is not shown for unresolvable sources.
		if (!Guid.TryParse(sourceThoughtId, out var srcId))
		{
			return;
		}

		WelreLio.Core.Response.ThoughtResponse response = await BrainContext.GetThoughtAsync(srcId, false);
		if (!response.IsSuccess() || response.Thought is null)
		{
			return;
		}

		// Stored on the shared InteractionContext because UnlinkedMentionContextMenuControl
		// receives only a command callback, so these properties are how the menu learns its
		// target.
		InteractionContext.PendingUnlinkedMentionSourceThought = response.Thought;
		InteractionContext.PendingUnlinkedMentionSourceLineNum = sourceLineNum;
		InteractionContext.PendingUnlinkedMentionPhrase = phrase;

		// Render first so the popover is present, then show it at the requested position.
		await InvokeAsync(() =>
		{
			StateHasChanged();
			_unlinkedMentionMenuPopover?.Show(x, y, false);
		});
	}

	/// <summary>
	/// Called from the handler registered by addExternalLinkClickHandler. When the backend is Deku
	/// and the user setting is on, the URL is previewed in the content area; otherwise it is opened
	/// externally using the brain's same-target setting.
	/// </summary>
	[JSInvokable]
	public async Task OnExternalLinkClicked(string url)
	{
		if (BackendPlatformInfo.IsDeku && ClientInfo.UserSettings.OpenUrlAttachmentsInInternalBrowser)
		{
			await InteractionContext.PreviewUrlInContentArea(url);
		}
		else
		{
			await UrlOpener.OpenUrlAsync(url, InteractionContext.BrainSettings.OpenUrlsInSameTarget);
		}
	}

	private Venus.Controls.Popover _unlinkedMentionMenuPopover;

	/// <summary>
	/// Renders nothing when unlinked mentions are turned off or background tasks are disabled. The
	/// header and the popover are emitted on every render, so the popover reference exists before a
	/// context-menu callback arrives; the spinner stands in until HTML is available.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		if (InteractionContext.BrainSettings.ShowUnlinkedMentions && !BackendPlatformInfo.DisableBackgroundTasks)
		{
            __builder.AddContent(0, GetHeader());

            if (!string.IsNullOrEmpty(_unlinkedMentionsHtml))
            {
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "id", "unlinked-mentions-section");
                __builder.AddAttribute(3, "class", "unlinked-mentions-section-div select-text");
                __builder.AddMarkupContent(4, _unlinkedMentionsHtml);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenComponent<Venus.Controls.Spinner>(5);
				__builder.CloseComponent();
			}

			__builder.OpenComponent<Venus.Controls.Popover>(6);
			__builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) =>
			{
				__builder2.OpenComponent<UnlinkedMentionContextMenuControl>(8);
				__builder2.AddComponentParameter(9, "OnCommandClickedAsync", (Func<string, Task>)HandleUnlinkedMentionMenuCommandClickedAsync);
				__builder2.CloseComponent();
			}));
			// Gives OnSelfMentionContextMenu and HandleUnlinkedMentionMenuCommandClickedAsync the
			// popover to show and hide; it stays null until the first render that includes it.
			__builder.AddComponentReferenceCapture(10, (__value) => { _unlinkedMentionMenuPopover = (Venus.Controls.Popover)__value; });
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// Keyed by a fresh GUID for each search. CancelOngoingProcess cancels and clears every entry
	/// before a new one is added, so normally only the latest search is registered.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<Guid, CancellationTokenSource>();
	/// <summary>
	/// Appended after the theme CSS in GetHeader so it overrides the padding and background that
	/// the theme sets for the same class.
	/// </summary>
	private string _extraCss = ".unlinked-mentions-section-div { padding: 0rem; background-color: transparent; }";

	/// <summary>
	/// Handed to the JavaScript handlers so their callbacks reach this instance's JSInvokable
	/// methods; disposed in Dispose.
	/// </summary>
	private DotNetObjectReference<UnlinkedMentionsControl> _objRef = null;

	// Offscreen organizer holding the metadoc, so the mentions document does not touch a visible notes control.
	private Keza.View.OffscreenKezaOrganizer _metaKezaOrganizer;

	private Keza.Model.Document _metaDoc => _metaKezaOrganizer.Document;

	private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.UnlinkedMentionsControl");

	/// <summary>
	/// Creates the object reference and the offscreen organizer before any search can run, because
	/// the search reads both. The four event subscriptions made here are removed in Dispose.
	/// </summary>
	protected override void Initialize()
	{
		_objRef = DotNetObjectReference.Create(this);
		_metaKezaOrganizer = new Keza.View.OffscreenKezaOrganizer(new Keza.View.OffscreenKezaWrapperView());
		InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
		InteractionContext.DataEvicted += DataEvictedHandlerAsync;
		this.InteractionContext.BrainContext.OnUninitialized += BrainContextUninitializedHandler;
		InteractionContext.BrainContext.BrainSettingsReloaded += BrainSettingsReloadedHandler;
	}

	/// <summary>
	/// Reloaded settings can change values that form the cache key and the formatting, so the
	/// search is restarted for the current thought and graph.
	/// </summary>
	private void BrainSettingsReloadedHandler(object sender, EventArgs e)
	{
		if (ThoughtId != Guid.Empty && ThoughtGraph != null)
		{
			StartSearchForUnlinkedMentions(ThoughtId, EntityType.Thought, ThoughtGraph, new());
		}
	}

	private Task DataEvictedHandlerAsync(object sender, WelreLio.Core.DataChangedEventArgs args)
	{
		// Refresh unlinked mentions if this control has a valid node.
		if (ThoughtId != Guid.Empty && ThoughtGraph != null)
		{
			StartSearchForUnlinkedMentions(ThoughtId, EntityType.Thought, ThoughtGraph, new());
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Equals uses reference equality unless ThoughtGraph overrides it. Nulling the HTML makes the
	/// next render show the spinner while the new search runs in the background.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		// When a new ThoughtId, BrainId or ThoughtGraph is supplied, regenerate the unlinked-mentions list.
		var hasNewThoughtId   = _prevThoughtId != this.ThoughtId;
		var hasNewBrain      = _prevBrainId != this.BrainId;
		var hasNewThoughtGraph = !Equals(_prevThoughtGraph, ThoughtGraph);

		if (hasNewThoughtId || hasNewBrain || hasNewThoughtGraph)
		{
			_prevThoughtId    = ThoughtId;
			_prevBrainId     = BrainId;
			_prevThoughtGraph = ThoughtGraph;
			_unlinkedMentionsHtml = null;
			StartSearchForUnlinkedMentions(ThoughtId, EntityType.Thought, ThoughtGraph, new());
		}
	}

	private void CascadingStateChangeHandler(object sender, EventArgs e)
	{
		// A cascading parameter's state changed.
		StateHasChanged();
	}

	/// <summary>
	/// Runs after each render that has content, re-marking mention links and refreshing
	/// keyboard-selectable elements so they cover the markup just rendered.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Skip the JS interop calls entirely when there's no unlinked-mentions content.
		if (!string.IsNullOrEmpty(_unlinkedMentionsHtml))
		{
			await VulcanJS.VulcanUtilsInvokeVoidAsync(
				"addKeyboardSelectableToMentionLinks", ".mentions-section", ThoughtId.ToString());

			await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
		}
	}

	private void BrainContextUninitializedHandler(object sender, EventArgs e)
	{
		// Cancel any ongoing process.
		CancelOngoingProcess();
	}

	/// <summary>
	/// Fire-and-forget: it returns as soon as the task is queued, and exceptions from the task are
	/// logged through EnableExceptionLogging. Both render passes run on the thread pool, and UI
	/// work goes back through InvokeAsync.
	/// </summary>
	private void StartSearchForUnlinkedMentions(Guid sourceId, EntityType sourceType, ThoughtGraph graph, List<LinkInfo> backlinks)
	{
		CancelOngoingProcess();	// Cancel any previous search first

		// Each search gets its own token source, captured by the task, so a later
		// CancelOngoingProcess stops this search even after the dictionary has been cleared.
		var searchGuid = Guid.NewGuid();
		var cancellationTokenSource = new CancellationTokenSource();
		_cancellationTokens[searchGuid] = cancellationTokenSource;

		Task.Run(async () =>
		{
			// Delay to prevent multiple concurrent calls
			await Task.Delay(300);
			// A call made within the 300 ms wait cancels this source, so when calls come in quick
			// succession only the last one continues.
			if (cancellationTokenSource.IsCancellationRequested) return;
			// Falls back to the graph's active thought when the lookup returns no thought.
			Thought tht = (await BrainContext.GetThoughtAsync(sourceId, false)).Thought ?? graph.ActiveThought;

			// Mention formatting options are part of the cache key.
			var sortMethod = InteractionContext.BrainSettings.ThoughtSortMethod;
			var nameMention = InteractionContext.BrainSettings.ShowUnlinkedMentionsInNote;

			System.Collections.Generic.IReadOnlyList<(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum)> mentionSourceLocationsCacheTuples;
			string unlinkedMentionsMarkdown;
			List<MentionSourceLocation> mentionSourceLocationsCache;
			// On a cache hit the stored tuples are converted back to locations. On a miss the
			// generator fills mentionSourceLocationsCache as it builds the markdown, and both
			// results are cached under the same five-part key.
			if (BrainContext.TryGetCachedUnlinkedMentionsMarkdown(
				sourceId,
				HidePrivateBacklinksAndUnlinkedMentions,
				ContextSensitiveNames,
				sortMethod,
				nameMention,
				out unlinkedMentionsMarkdown,
				out mentionSourceLocationsCacheTuples))
			{
				mentionSourceLocationsCache = mentionSourceLocationsCacheTuples
					.Select(l => new MentionSourceLocation(l.MetadocLineNum, l.SourceThoughtId, l.SourceLineNum))
					.ToList();
			}
			else
			{
				mentionSourceLocationsCache = new List<MentionSourceLocation>();
				unlinkedMentionsMarkdown = await LinksAndMentionsHelper.GenerateUnlinkedMentionsMarkdown(sourceId, tht, graph,
					BrainContext, Localizer, GetThoughtUrl, HidePrivateBacklinksAndUnlinkedMentions, ContextSensitiveNames, sortMethod, mentionSourceLocationsCache, nameMention);

				BrainContext.CacheUnlinkedMentionsMarkdown(
					sourceId,
					HidePrivateBacklinksAndUnlinkedMentions,
					ContextSensitiveNames,
					sortMethod,
					nameMention,
					unlinkedMentionsMarkdown,
					mentionSourceLocationsCache
						.Select(l => (l.MetadocLineNum, l.SourceThoughtId, l.SourceLineNum))
						.ToList());
			}

			// Checked before writing to the shared offscreen document, so a search that was
			// superseded during generation does not replace its text.
			if (cancellationTokenSource.IsCancellationRequested) return;
			_metaDoc.SetSectionText(_metaDoc.FirstSectionId, unlinkedMentionsMarkdown);
			_metaDoc.GetSectionRange(_metaDoc.FirstSectionId, false, out var sectionStart, out var sectionEnd);
			var mentionLineOffset = sectionStart.LogicalLineNumber;
			var sourceByMetadocLine = mentionSourceLocationsCache.ToDictionary(m => m.MetadocLineNum + mentionLineOffset);

			// First pass: show the mentions without recognized thought names.
			_unlinkedMentionsHtml = _metaDoc.GetAsHtml(sectionStart.LogicalLineNumber, sectionEnd.LogicalLineNumber, false, true, null, null, false, this.NoteTheme, ".data/md-images/", $"{VC.ResourcePrefix}/notes-image-request/{this.BrainId}/");
			// The task runs off the renderer's thread, so rendering and JS interop go through
			// InvokeAsync.
			await InvokeAsync(async () =>
			{
				StateHasChanged();
				await VulcanJS.VulcanUtilsInvokeVoidAsync("addKeyboardSelectableToMentionLinks", ".mentions-section", ThoughtId.ToString());
				await VulcanJS.VulcanUtilsInvokeVoidAsync("addExternalLinkClickHandler", "#unlinked-mentions-section", _objRef);
				await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
			});

			// The plain first pass is final when the preference disables name recognition or there
			// is nothing to scan.
			if (nameMention == NotesMentionedThoughtNamesPreferences.None || string.IsNullOrEmpty(unlinkedMentionsMarkdown)) return;

			// Subtracts the 300 ms already spent waiting. An AnimationSpeed of 500 gives 200 ms,
			// and 300 or less gives no wait. Cancelling during this wait makes Task.Delay throw
			// OperationCanceledException instead of returning.
			var recognitionDelay = Math.Max(0, (int)InteractionContext.BrainSettings.AnimationSpeed - 300);
			if (recognitionDelay > 0)
			{
				await Task.Delay(recognitionDelay, cancellationTokenSource.Token);
			}
			if (cancellationTokenSource.IsCancellationRequested) return;

			// Second pass: recognize thought names line by line and render them as tagged spans.
			var recognizer = new WelreLio.Client.Notes.ThoughtTextRecognizer(BrainContext, InteractionContext.GetPhraseCache());
			recognizer.NotesMentionedThoughtNames = nameMention;
			recognizer.IgnoreCommonWords = InteractionContext.BrainSettings.IgnoreCommonWordsInMentions;
			var recognizedTexts = new List<Keza.View.RecognizedTextInfo>();
			// Both section bounds are inclusive. Cancellation breaks out of the loop, and the
			// check after it then skips rendering.
			for (var lineNum = sectionStart.LogicalLineNumber; lineNum <= sectionEnd.LogicalLineNumber; lineNum++)
			{
				if (cancellationTokenSource.IsCancellationRequested) break;
				var line = _metaDoc.GetLogicalLine(lineNum);
				if (string.IsNullOrWhiteSpace(line)) continue;

				// Region start and end are offsets within the single line; pairing them with
				// lineNum turns them into document positions for GetAsHtml.
				var recognition = await WelreLio.Client.Notes.TextRecognitionProcessor.RecognizeThoughtMentionsAsync(
					line, recognizer, Keza.TextRecognizer.CacheMode.ReadWrite, Guid.Empty, cancellationTokenSource.Token);
				foreach (var region in recognition.Item1)
				{
					recognizedTexts.Add(new Keza.View.RecognizedTextInfo(new Ixlerio.Model.TextPosition(lineNum, region.Start), new Ixlerio.Model.TextPosition(lineNum, region.End), region.Phrase, region.Id));
				}
			}

			if (cancellationTokenSource.IsCancellationRequested) return;
			// Re-renders the same range with the recognized regions, so thought names become
			// recognized-text spans carrying their line numbers.
			_unlinkedMentionsHtml = _metaDoc.GetAsHtml(sectionStart.LogicalLineNumber, sectionEnd.LogicalLineNumber, false, true, null, null, false, this.NoteTheme, ".data/md-images/", $"{VC.ResourcePrefix}/notes-image-request/{this.BrainId}/", null, false, false, false, false, recognizedTexts);
			// If this throws, _unlinkedMentionsHtml keeps the second-pass HTML without source
			// attributes, and this task makes no render or handler calls.
			_unlinkedMentionsHtml = AttachSourceLocationsToSelfMentions(_unlinkedMentionsHtml, ThoughtId, sourceByMetadocLine);

			await InvokeAsync(async () =>
			{
				StateHasChanged();
				// Handlers are registered again because the second pass produces new markup for
				// the same section.
				await VulcanJS.VulcanUtilsInvokeVoidAsync("addClickHandlerToRecognizedText", "#unlinked-mentions-section", ThoughtId.ToString(), _objRef);
				await VulcanJS.VulcanUtilsInvokeVoidAsync("addContextMenuHandlerToSelfMentions", "#unlinked-mentions-section", ThoughtId.ToString(), _objRef);
				await VulcanJS.VulcanUtilsInvokeVoidAsync("addExternalLinkClickHandler", "#unlinked-mentions-section", _objRef);
				await VenusJS.VenusUtilsInvokeVoidAsync("updateKeyboardSelectableElements");
			});
		}, cancellationTokenSource.Token).EnableExceptionLogging("UnlinkedMentionsControl.StartSearchForUnlinkedMentionsAsync");

	}

	// Adds the source location (keeping the self thoughtId) to the recognized-text spans that mention
	// the thought itself, looked up by metadoc line. Spans without a known location are left unchanged.
	// Throws when the strict regex matches a different number of self spans than the loose scan finds.
	private static string AttachSourceLocationsToSelfMentions(
		string html,
		Guid selfThoughtId,
		IReadOnlyDictionary<int, MentionSourceLocation> locationByLine)
	{
		if (string.IsNullOrEmpty(html))
		{
			return html;
		}
		// The span regex compares the captured id as text, so the GUID's default lowercase
		// hyphenated form must match what the HTML contains.
		var selfIdStr = selfThoughtId.ToString();
		var expectedCount = CountSelfMentionSpansInHtml(html, selfIdStr);
		if (expectedCount == 0)
		{
			return html;
		}
		var matchedCount = 0;
		// Only spans whose id equals the thought's own id are counted and changed; every other
		// match is returned as it was.
		var result = RecognizedTextSpanRx.Replace(html, match =>
		{
			if (match.Groups["tid"].Value != selfIdStr)
			{
				return match.Value;
			}
			matchedCount++;
			// The regex group accepts only digits, so the parse fails only when the number is too
			// large for an int.
			var metaLine = int.Parse(match.Groups["line"].Value);
			if (!locationByLine.TryGetValue(metaLine, out var loc))
			{
				return match.Value;
			}
			// Drops the tag's closing '>' and re-adds it after the new attributes, so the captured
			// thought id stays as it was.
			return match.Value[..^1] + $" data-source-thought-id=\"{loc.SourceThoughtId}\" data-source-line-num=\"{loc.SourceLineNum}\">";
		});
		// A span skipped because it has no known location still counts as matched, so only regex
		// misses trigger the exception.
		if (matchedCount != expectedCount)
		{
			// Strict — if the span attribute layout changes, the regex no longer matches
			// and we want to see it loudly rather than silently ship a half-broken context menu.
			throw new InvalidOperationException(
				$"UnlinkedMentionsControl: strict recognized-text-span regex matched {matchedCount} " +
				$"self-mention span(s), but a loose scan found {expectedCount}. " +
				"Document.GetAsHtml's attribute layout likely changed — update RecognizedTextSpanRx.");
		}
		return result;
	}

	// Loose count of self-mention spans — a substring scan that only requires the
	// `class="recognized-text"` and `data-thought-id="<id>"` attributes within a span tag.
	// Used to detect when the strict regex no longer matches every self-mention span.
	private static int CountSelfMentionSpansInHtml(string html, string selfIdStr)
	{
		var classMatch = "class=\"recognized-text\"";
		var idMatch = "data-thought-id=\"" + selfIdStr + "\"";
		var count = 0;
		var search = 0;
		while (true)
		{
			// Each opening span tag is checked once, and the next search starts after that tag's
			// first '>'.
			var spanStart = html.IndexOf("<span ", search, StringComparison.Ordinal);
			if (spanStart < 0)
			{
				break;
			}
			var spanEnd = html.IndexOf('>', spanStart);
			if (spanEnd < 0)
			{
				break;
			}
			var spanLen = spanEnd - spanStart + 1;
			// Both attributes must appear inside the tag, in any order and with any other
			// attributes around them, which is looser than the regex's fixed layout.
			if (html.IndexOf(classMatch, spanStart, spanLen, StringComparison.Ordinal) >= 0
				&& html.IndexOf(idMatch, spanStart, spanLen, StringComparison.Ordinal) >= 0)
			{
				count++;
			}
			search = spanEnd + 1;
		}
		return count;
	}

	/// <summary>
	/// Passed as a delegate to the markdown generator, which uses it to build links, for example
	/// brain/{BrainId}/{thoughtId}.
	/// </summary>
	private string GetThoughtUrl(Thought tht)
	{
		return $"brain/{BrainId}/{tht.Id}";
	}

	/// <summary>
	/// Theme CSS is scoped to the section class. Font families found inline in the rendered mention
	/// HTML are appended to the theme's font href, so fonts used inside the mentions are loaded
	/// too.
	/// </summary>
	private MarkupString GetHeader()
	{
		var theme = NoteTheme;
		var selector = "." + NORMAL_CLASS;
		var colorScheme = theme.GetCSS(selector, out var fontFamilies, true, null, 5, true, null, InteractionContext.BrainSettings.NotesLineHeight);
		var inlineFonts = !string.IsNullOrEmpty(_unlinkedMentionsHtml) ? _metaDoc.GetInlineFontFamilies(_unlinkedMentionsHtml) : "";
		fontFamilies += inlineFonts;
		var sb = new StringBuilder();
		sb.Append($"<link rel='stylesheet' href='{fontFamilies}'>\n");
		sb.Append($"<style>\n{colorScheme}\n{_extraCss}\n{_selfMentionCss}\n</style>");
		return (MarkupString)sb.ToString();
	}

	/// <summary>
	/// The command id is not used here; the popover is only hidden.
	/// </summary>
	private Task HandleUnlinkedMentionMenuCommandClickedAsync(string commandId)
	{
		// Just hide the popover.
		_unlinkedMentionMenuPopover?.Hide();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Cancels every registered search before clearing, so no running task is left without a way to
	/// stop it.
	/// </summary>
	private void CancelOngoingProcess()
	{
		foreach (var source in _cancellationTokens.Values)
		{
			source.Cancel();
		}
		_cancellationTokens.Clear();
	}

	/// <summary>
	/// Cancels searches first so that background tasks stop at their next check. The null check
	/// guards against a BrainContext that is no longer set on the interaction context at disposal.
	/// </summary>
	public void Dispose()
	{
		CancelOngoingProcess();
		_objRef?.Dispose();
		InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;

		InteractionContext.DataEvicted -= DataEvictedHandlerAsync;

		if (InteractionContext.BrainContext != null)
		{
			this.InteractionContext.BrainContext.OnUninitialized -= BrainContextUninitializedHandler;
			this.InteractionContext.BrainContext.BrainSettingsReloaded -= BrainSettingsReloadedHandler;
		}
	}
}
