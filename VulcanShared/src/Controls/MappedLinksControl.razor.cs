/*
 * Turns the current thought's links into themed HTML and shows a spinner until that HTML is ready.
 * When the thought id, brain id or graph parameter changes, OnParametersSet clears the cached HTML
 * and GetMappedLinks cancels earlier work. It then starts a background task that waits 300 ms,
 * builds markdown with LinksAndMentionsHelper and writes it into the first section of an offscreen
 * document. That section is converted to HTML and a re-render is requested. A new request, the
 * brain context's OnUninitialized event or Dispose cancels pending tasks through the shared
 * dictionary of cancellation sources.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Keza.Model;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared;
using Ixlerio.View;

namespace VulcanShared.Controls
{
    public class MappedLinksControl : VenusComponentBase, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.MappedLinksControl");

        [Parameter] public NoteType NoteType { get; set; }
        [Parameter] public Guid ThoughtId { get; set; }
        [Parameter] public Guid BrainId { get; set; }
        [Parameter] public ThoughtGraph ThoughtGraph { get; set; }
        [Parameter] public Theme NoteTheme { get; set; }
        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

        private BrainContext BrainContext => InteractionContext.BrainContext;
        private SortMethod ThoughtSortMethod => InteractionContext.BrainSettings.ThoughtSortMethod; 

        [Inject] VulcanConfiguration VC { get; set; } = default!;
        [Inject] ILocalizer Localizer { get; set; } = default!;
        [Inject] IJSRuntime JS { get; set; } = default!;
        [Inject] VenusSession VenusSession { get; set; } = default!;
        [Inject] HttpContextHelper HttpContextHelper { get; set; } = default!;
        [Inject] VulcanClientInfo ClientInfo { get; set; } = default!;


        private const string NORMAL_CLASS = "mapped-links-div";

        /// <summary>
        /// Null or empty means no result yet, and BuildRenderTree then shows the Spinner instead of
        /// the links div.
        /// </summary>
        private string _mappedLinksHtml;
        /// <summary>
        /// Keyed by a fresh Guid per request; GetMappedLinks clears it before adding, so it
        /// normally holds just the latest request's source.
        /// </summary>
        private ConcurrentDictionary<Guid, CancellationTokenSource> _cancellationTokens = new();

        /// <summary>
        /// Emitted after the theme CSS in GetHeader, so with the same selector these padding and
        /// background rules win in the cascade.
        /// </summary>
        private string _extraCss = ".mapped-links-div { padding: 0rem; background-color: transparent; }";

        /// <summary>
        /// Last parameters seen; all start empty or null, so the first parameter set with a
        /// non-empty ThoughtId starts a generation.
        /// </summary>
        private Guid _prevThoughtId;
        private Guid _prevBrainId;
        private ThoughtGraph _prevThoughtGraph;

        /// <summary>
        /// The same offscreen document is reused for every conversion; each run overwrites its
        /// first section.
        /// </summary>
        private Document _metaDoc => _metaKezaOrganizer.Document;
        private OffscreenKezaOrganizer _metaKezaOrganizer;


        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (BrainContext == null)
                return;


            // The header's stylesheet is emitted even while the spinner is showing.
            __builder.AddContent(0, GetHeader());
            if (!string.IsNullOrEmpty(_mappedLinksHtml))
            {
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "id", "mapped-links-section");
                __builder.AddAttribute(3, "class", NORMAL_CLASS);
                __builder.AddContent(4, new MarkupString(_mappedLinksHtml));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenComponent<Spinner>(5);
                __builder.CloseComponent();
            }
            
            
        }

        protected override void Initialize()
        {
            _metaKezaOrganizer = new OffscreenKezaOrganizer(new OffscreenKezaWrapperView());

            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
            InteractionContext.BrainContext.OnUninitialized += BrainContextUninitializedHandler;
        }

        private void CascadingStateChangeHandler(object sender, EventArgs e)
        {
            StateHasChanged();
        }

        private void BrainContextUninitializedHandler(object sender, EventArgs e)
        {
            CancelOngoingProcess();
        }

        protected override void OnParametersSet()
        {
            // Equals(object, object) treats two nulls as equal and otherwise uses the graph's own
            // equality.
            if (_prevThoughtId != ThoughtId || _prevBrainId != BrainId || !Equals(_prevThoughtGraph, ThoughtGraph))
            {

                _prevThoughtId = ThoughtId;
                _prevBrainId = BrainId;
                _prevThoughtGraph = ThoughtGraph;

                // Resetting first makes the spinner show until the new HTML arrives, instead of
                // the previous thought's links.
                _mappedLinksHtml = null;

                GetMappedLinks();

            }
        }


        private void GetMappedLinks()
        {
            CancelOngoingProcess();

            var id = Guid.NewGuid();
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokens[id] = cancellationTokenSource;

            // Exceptions thrown inside the task are logged under the given name rather than lost.
            Task.Run(async () =>
            {
                // Debounce: if parameters change again within 300 ms, this task is cancelled and
                // returns here before doing any work.
                await Task.Delay(300);

                if (cancellationTokenSource.IsCancellationRequested) 
                    return;

                var mappedLinksMarkdown = await LinksAndMentionsHelper.GenerateMappedLinksMarkdown(ThoughtGraph, BrainContext, Localizer, GetThoughtUrl, ThoughtSortMethod); 

                // A second check discards a result that was superseded while the markdown was
                // being generated.
                if (cancellationTokenSource.IsCancellationRequested) 
                    return;
                
                _metaDoc.SetSectionText(_metaDoc.FirstSectionId, mappedLinksMarkdown);
                // The section's start and end logical line numbers bound the HTML conversion to
                // just the text written above.
                _metaDoc.GetSectionRange(_metaDoc.FirstSectionId, false, out var start, out var end);

                // Image links resolve to a request path that includes the resource prefix and this
                // brain's id.
                _mappedLinksHtml = _metaDoc.GetAsHtml(start.LogicalLineNumber, end.LogicalLineNumber, false, true, null, null, false, NoteTheme, ".data/md-images/",
                                                        $"{VC.ResourcePrefix}/notes-image-request/{BrainId}/", null, false, false, false, false, null);
          
                
                
                // The task runs on the thread pool, so the re-render is sent through InvokeAsync
                // onto the component's dispatcher.
                await InvokeAsync(StateHasChanged);
            }, cancellationTokenSource.Token).EnableExceptionLogging("MappedLinksControl.GetMappedLinks");
            


          

        }


        
        private string GetThoughtUrl(Thought tht)
        {
            // Builds a relative link such as "brain/{BrainId}/{thought id}" for each thought in
            // the markdown.
            return $"brain/{BrainId}/{tht.Id}";
        }




        private MarkupString GetHeader()
        {
            var theme = NoteTheme;

            string css = theme.GetCSS(".mapped-links-div", out var themeCssUrl, true, null, 5, true, null, InteractionContext.BrainSettings.NotesLineHeight);

            // Inline font families can only be taken from HTML that exists, so this stays empty
            // while loading.
            var inlineFontCss = !string.IsNullOrEmpty(_mappedLinksHtml) ? _metaDoc.GetInlineFontFamilies(_mappedLinksHtml) : "";

            // The font string is appended directly to the theme stylesheet URL used in the link
            // tag below.
            themeCssUrl = themeCssUrl + inlineFontCss;


            var sb = new System.Text.StringBuilder();
            sb.Append($"<link rel='stylesheet' href='{themeCssUrl}'>\n");
            
            sb.Append($"<style>\n{css}\n{_extraCss}\n</style>");

                

            return new MarkupString(sb.ToString());
        }


        private void CancelOngoingProcess()
        {
            foreach (var cts in _cancellationTokens.Values)
            {
                cts.Cancel();
            }

            // Clearing after cancelling leaves the dictionary ready for the next request's source.
            _cancellationTokens.Clear();
        }

        
        public void Dispose()
        {
            CancelOngoingProcess();

            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;

            // The brain context may already be gone at disposal, so the unsubscribe is guarded.
            if (InteractionContext.BrainContext != null)
            {
                InteractionContext.BrainContext.OnUninitialized -= BrainContextUninitializedHandler;
            }

        }


    }
}
