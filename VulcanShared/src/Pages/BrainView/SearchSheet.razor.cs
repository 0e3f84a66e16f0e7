using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Venus;

namespace VulcanShared.Pages.BrainView
{
    public class SearchSheet : VenusComponentBase, IAsyncDisposable {
        [Inject]
        private VenusJS VenusJS { get; set; }

        // Stable element id on the SearchSheet's root container; also handed
        // to the swipe handler setup.
        public const string ContainerId = "search-sheet-container";

        // Id of the inner wrapper carrying the bottom-edge padding inside
        // SearchSheet's root.
        public const string InnerContainerId = "search-sheet-inner";

        // Class drives the keyframe-based slide animation.
        private string _animClass = "";

        // Computed 'padding-bottom' of the inner wrapper, read right before a
        // dismissal flips IsShowing. Pinned onto InnerPaddingBottom during the
        // close animation so the padding doesn't drift mid-animation. Null
        // falls through to the viewport expression. A failed read leaves the
        // field null.
        private string _frozenInnerPaddingBottom;

        private async Task FreezeInnerPaddingAsync()
        {
            // Any interop failure is swallowed, so a dismissal always goes on with the fallback
            // padding.
            try
            {
                _frozenInnerPaddingBottom = await VenusJS.DomUtilsInvokeAsync<string>("getComputedPaddingBottom", InnerContainerId);
            }
            catch
            {
                _frozenInnerPaddingBottom = null;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.AddMarkupContent(0,
                "<style>@keyframes search-sheet-reveal {\n" +
                "        from { transform: translateY(-100%); }\n" +
                "        to   { transform: translateY(0); }\n" +
                "    }\n" +
                "    @keyframes search-sheet-dismiss {\n" +
                "        from { transform: translateY(0); }\n" +
                "        to   { transform: translateY(-100%); }\n" +
                "    }\n" +
                "    .search-sheet-reveal  { animation: search-sheet-reveal  300ms ease-out both; }\n" +
                "    .search-sheet-dismiss { animation: search-sheet-dismiss 300ms ease-in  both; }\n" +
                "</style>\n\n");
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "id", ContainerId);
            // When _animClass is empty this leaves a trailing space, which the class list ignores.
            __builder.AddAttribute(3, "class", "fixed inset-0 z-50 bg-vapp-surface-1 text-vapp-text-primary flex flex-col " + _animClass);
            __builder.AddAttribute(4, "style", RootStyle);
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "id", InnerContainerId);
            __builder.AddAttribute(7, "class", "flex flex-col h-full p-2 overflow-hidden");
            __builder.AddAttribute(8, "style", "padding-top: calc(0.5rem + env(safe-area-inset-top)); padding-bottom: " + InnerPaddingBottom + ";");
            if (IsRendered)
            {
                __builder.AddContent(9, ChildContent);
            }
            __builder.AddMarkupContent(10, "<div class=\"flex items-center justify-center\"><div class=\"w-16 h-1 mt-2 rounded-full bg-vapp-btn-active\"></div></div>");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        [Parameter] public RenderFragment ChildContent { get; set; }

        // Fires from ShowAsync after the slide-in completes, and from
        // RevealSearchWithAnimation after the reveal has rendered.
        [Parameter] public EventCallback OnAfterShown { get; set; }

        // Fires from DismissAsync and DismissSearchFromGesture once the close
        // completes.
        [Parameter] public EventCallback OnHidden { get; set; }

        public bool IsShowing { get; private set; } = false;

        // Render gate for ChildContent. Stays true once the popup has been
        // revealed, so the slide-in has real content; it does not reset on
        // dismiss.
        private bool IsRendered { get; set; } = false;

        /// <summary>
        /// pointer-events: none keeps the hidden full-screen layer from taking taps.
        /// </summary>
        private string RootStyle => IsShowing
            ? "transform: translateY(0); will-change: transform;"
            : "transform: translateY(-100%); pointer-events: none; will-change: transform;";

        // Uses the frozen value while non-null; otherwise falls back to
        // env(safe-area-inset-bottom) + --keyboard-height.
        private string InnerPaddingBottom => _frozenInnerPaddingBottom
            ?? "calc(0.5rem + env(safe-area-inset-bottom) + var(--keyboard-height, 0px))";

        public async Task ShowAsync()
        {
            // Repeated calls while the sheet is open are ignored, so OnAfterShown fires once per
            // showing.
            if (IsShowing) return;

            // Render content before the slide-in, so it has real children.
            IsRendered = true;
            IsShowing = true;
            _animClass = "search-sheet-reveal";
            base.StateHasChanged();

            // Matches the 300ms keyframe duration in BuildRenderTree, so change both together;
            // otherwise the class is cleared before the slide ends, or lingers after it.
            await Task.Delay(300);

            // Clearing the class once the animation ends stops it from replaying on later renders.
            _animClass = "";
            base.StateHasChanged();

            if (OnAfterShown.HasDelegate) await OnAfterShown.InvokeAsync();
        }

        // Reveal the SearchSheet from outside .NET code -- typically from JS
        // interop. Sets IsRendered so ChildContent has real content, shows the
        // sheet without the slide-in class, then fires OnAfterShown.
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public async Task RevealSearchWithAnimation()
        {
            if (IsShowing) return;
            IsRendered = true;
            IsShowing = true;
            _animClass = "";
            // Calls from JS can arrive off the renderer's dispatcher, so the re-render and the
            // callback both go through InvokeAsync.
            await InvokeAsync(StateHasChanged);
            if (OnAfterShown.HasDelegate) await InvokeAsync(() => OnAfterShown.InvokeAsync());
        }

        public async Task DismissAsync()
        {
            // Calls on a sheet that is already hidden do nothing and raise no OnHidden.
            if (!IsShowing) return;

            // Pin the inner padding to its open-state value across the close animation.
            await FreezeInnerPaddingAsync();

            // The padding is read before IsShowing flips, so the pinned value is the open-state
            // padding rather than one taken mid-close.
            IsShowing = false;
            _animClass = "search-sheet-dismiss";
            base.StateHasChanged();

            await Task.Delay(300);

            _animClass = "";
            // The pin is released only after the slide-out, so the fallback expression returns
            // while the sheet is already off-screen.
            _frozenInnerPaddingBottom = null;
            base.StateHasChanged();

            if (OnHidden.HasDelegate) await OnHidden.InvokeAsync();
        }

        // Hide the SearchSheet from outside .NET code -- typically from the
        // swipe handler via JS interop. Freezes the padding, hides the sheet
        // without the dismiss class, releases the pin after 300 ms and fires
        // OnHidden.
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public async Task DismissSearchFromGesture()
        {
            if (!IsShowing) return;
            await FreezeInnerPaddingAsync();
            IsShowing = false;
            // No dismiss class is set here, so the hide relies on RootStyle's transform alone. The
            // 300 ms wait below still keeps the padding pinned for the same span as in
            // DismissAsync.
            _animClass = "";
            await InvokeAsync(StateHasChanged);

            await Task.Delay(300);

            _frozenInnerPaddingBottom = null;
            await InvokeAsync(StateHasChanged);
            if (OnHidden.HasDelegate) await InvokeAsync(() => OnHidden.InvokeAsync());
        }

        private DotNetObjectReference<SearchSheet> _objRef;

        // Tracks whether the swipe handler is currently attached, so it is
        // attached once per showing and detached once on hide.
        private bool _gestureAttached = false;

        // Returns the DotNetObjectReference<SearchSheet> created on first render.
        public DotNetObjectReference<SearchSheet> GetObjectReference() {
            return _objRef;
        }

        // Detaches the swipe handler if attached, then releases the
        // DotNetObjectReference.
        public async ValueTask DisposeAsync() {
            try {
                if (_gestureAttached) {
                    // This is the same detach call OnAfterRenderAsync makes. Any interop failure
                    // is swallowed so the reference below is still disposed.
                    await VenusJS.VenusUtilsInvokeVoidAsync("setupSearchSwipeUpDismissHandler", ContainerId, _objRef, true);
                }
            } catch { }

            _objRef?.Dispose();
        }

        // Creates the DotNetObjectReference on first render. IsShowing drives
        // the swipe handler wiring: true => attach, false (but previously
        // attached) => detach.
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Until the first render completes, _objRef is null, and so is whatever
            // GetObjectReference returns.
            if (firstRender) 
                _objRef = DotNetObjectReference.Create(this);

            var isShowing = IsShowing;
            if (isShowing && !_gestureAttached) {
                // The flag is set before the await, so a render that arrives during the interop
                // call does not attach the handler a second time.
                _gestureAttached = true;
                await VenusJS.VenusUtilsInvokeVoidAsync("setupSearchSwipeUpDismissHandler", ContainerId, _objRef);
            }
            else if (!isShowing && _gestureAttached) {
                _gestureAttached = false;
                await VenusJS.VenusUtilsInvokeVoidAsync("setupSearchSwipeUpDismissHandler", ContainerId, _objRef, true);
            }
        }

        }
}
