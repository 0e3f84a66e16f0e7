/*
 * Renders a drawer that slides in from one edge of the screen over a background overlay, opened
 * and closed through Show, Hide and ToggleDrawer. Those methods set IsShowing, fire the shown or
 * hidden callback and set _hasShowStateChanged; the next OnAfterRenderAsync then calls the page
 * script slideDrawer and, when opening, setupDrawerSlideHandler with a reference back to this
 * component. The script can call CloseDrawerWithAnimation, which slides the drawer out and then
 * goes through the same overlay-click handling. The style and class properties turn
 * DrawerPosition, the size parameters and ZIndex into inline CSS and class strings for the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.UI;
using Venus.Helpers;



namespace Venus.Controls
{
    public partial class Drawer : ComponentBase, IAsyncDisposable
    {

        [Parameter]
        public RenderFragment ChildContent { get; set; }
        [Parameter]
        public Position DrawerPosition { get; set; }
        [Parameter]
        public DrawerSettings Settings { get; set; }
        [Parameter]
        public bool StartVisible { get; set; } = false;
        [Parameter]
        public int? ZIndex { get; set; }
        [Parameter]
        public string SideDrawerWidth { get; set; } = "75vw";
        [Parameter]
        public string InitialTopBottomDrawerHeight { get; set; } = "70vh";
        [Parameter]
        public Action OnBackgroundOverlayClicked { get; set; }
        [Parameter]
        public Action OnDrawerShown { get; set; }
        [Parameter]
        public Action OnAfterDrawerShown { get; set; }
        [Parameter]
        public Action OnDrawerHidden { get; set; }

        /// <summary>
        /// Changed only by Show and Hide, and each of them ignores a call that would not change it.
        /// </summary>
        public bool IsShowing { get; private set; } = false;
        /// <summary>
        /// Reset to InitialTopBottomDrawerHeight on every parameter update, so a value set from
        /// outside lasts only until the parent passes parameters again.
        /// </summary>
        public string TopBottomDrawerHeight { get; set; }

        /// <summary>
        /// Places the container a full length past the edge it enters from, so it starts
        /// off-screen; with ZIndex null, Bottom gives "opacity: 100; z-index: 50; bottom: -100%;".
        /// </summary>
        private string DrawerContainerStyle
        {
            get
            {
                var opacity = "opacity: 100;";
                var position = "";
                if (DrawerPosition == Position.Left)
                {
                    position = "top:0; left: -100%;";
                }
                else if (DrawerPosition == Position.Right)
                {
                    position = "top:0; right: -100%;";
                }
                else if (DrawerPosition == Position.Top)
                {
                    position = "top: -100%;";
                }
                else if (DrawerPosition == Position.Bottom)
                {
                    position = "bottom: -100%;";
                }
                return $"{opacity} {ZIndexString} {position}";
            }
        }

        private string DrawerContentStyle
        {
            get
            {
                // Side drawers take the full dynamic viewport height and SideDrawerWidth; top and
                // bottom drawers take the full width and the current TopBottomDrawerHeight.
                return DrawerPosition switch
                {
                    Position.Left or Position.Right => $"height: 100dvh; width: {SideDrawerWidth};",
                    _ => $"height: {TopBottomDrawerHeight}; width: 100vw;",
                };
            }
        }
        private string DrawerClass
        {
            get
            {

                return $"grid {DrawerPosition.In(Position.Left, Position.Right).Then("h-[100dvh]", "")} justify-{DrawerPosition.Then(Position.Right, "end", "start")} {DrawerPosition.Then(Position.Top, "", Position.Bottom, "items-end", "place-items-center")}";
            }
        }
        private string BorderClass
        {
            get
            {

                // Every result keeps the leading bottom border and adds the side facing the page,
                // so Right gives "border-b border-vapp-border border-l".
                string borderClass = "border-b border-vapp-border ";
                if (DrawerPosition == Position.Top)
                {
                    borderClass += "border-b";
                }
                else if (DrawerPosition == Position.Bottom)
                {
                    borderClass += "border-t";
                }
                else if (DrawerPosition == Position.Left)
                {
                    borderClass += "border-r";
                }
                else if (DrawerPosition == Position.Right)
                {
                    borderClass += "border-l";
                }
                return borderClass;
            }
        }

        /// <summary>
        /// A new GUID for each instance lets the page script find this drawer's element even when
        /// several drawers share a page.
        /// </summary>
        public string DrawerContainerId { get; private set; } = Guid.NewGuid().ToString();
        public string DrawerContentId { get; private set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Without ZIndex the overlay sits at 45, below the drawer at 50; a set ZIndex gives both
        /// the same value.
        /// </summary>
        private string ZIndexString => ZIndex.HasValue ? $"z-index: {ZIndex};" : "z-index: 50;";
        private string ZIndexStringForBackgroundOverlay => ZIndex.HasValue ? $"z-index: {ZIndex};" : "z-index: 45;";

        protected override void OnParametersSet()
        {
            Settings ??= new DrawerSettings();
            TopBottomDrawerHeight = InitialTopBottomDrawerHeight;
            // While StartVisible is true, each parameter update calls Show, which does nothing if
            // the drawer is already open.
            if (StartVisible == true)
            {
                Show();
            }
        }

        public void Show()
        {
            if (IsShowing == true) return;

            IsShowing = true;
            OnDrawerShown?.Invoke();
            // Tells OnAfterRenderAsync to run the slide animation once the new markup exists;
            // OnDrawerShown has already fired before that render.
            _hasShowStateChanged = true;
            StateHasChanged();
        }

        public void Hide()
        {
            if (IsShowing == false) return;
            IsShowing = false;
            OnDrawerHidden?.Invoke();
            _hasShowStateChanged = true;
            // InvokeAsync sends the render request to the component's renderer, so Hide can be
            // called from any thread.
            InvokeAsync(StateHasChanged);
        }

        public void ToggleDrawer()
        {

            if (IsShowing == true)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        private void HandleBackgroundOverlayClicked()
        {
            // The callback fires on every overlay click or script-started close, even when
            // PersistDrawer keeps the drawer open.
            OnBackgroundOverlayClicked?.Invoke();
            if (Settings.PersistDrawer == true) return;
            Hide();
        }

        private bool _hasShowStateChanged;
        private BackgroundOverlayControl _backgroundOverlay;
        private DotNetObjectReference<Drawer?> _objRef;

        /// <summary>
        /// Also called from the page through the reference given to setupDrawerSlideHandler. It
        /// returns at once. The slide-out starts first (a persisting drawer slides back in), and a 150 ms pause lets it play before Hide
        /// removes the markup. InvokeAsync then brings the state change back onto the renderer.
        /// </summary>
        [JSInvokable]
        [System.Reflection.Obfuscation(Exclude = true)]
        public void CloseDrawerWithAnimation()
        {
            Task.Run(async () =>
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", DrawerContainerId, DrawerPosition, Settings.PersistDrawer);
                Thread.Sleep(150);
                await InvokeAsync(HandleBackgroundOverlayClicked);
            });
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender == true)
            {
                // Created on the first render, before the show check below, so
                // setupDrawerSlideHandler never receives a null reference.
                _objRef = DotNetObjectReference.Create(this);
            }
            if (_hasShowStateChanged == true)
            {
                // Cleared before the awaits so a render that happens during them does not replay
                // the same slide.
                _hasShowStateChanged = false;
                await VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", DrawerContainerId, DrawerPosition, IsShowing);
                if (IsShowing == true)
                {
                    // Only opening registers the script's slide handler, passing the overlay's Id
                    // and the reference through which the script calls CloseDrawerWithAnimation;
                    // OnAfterDrawerShown fires after this setup.
                    await VenusJS.VenusUtilsInvokeVoidAsync("setupDrawerSlideHandler", DrawerContainerId, DrawerPosition, _backgroundOverlay.Id, _objRef);
                    OnAfterDrawerShown?.Invoke();
                }
            }
        }
        [Inject] VenusJS VenusJS { get; set; }

        public async ValueTask DisposeAsync()
        {
            // A failure of the cleanup call is ignored so the .NET reference below is still
            // released.
            try
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("cleanupDrawerSlideHandler");
            }
            catch
            {
            }
            _objRef?.Dispose();
        }
        public class DrawerSettings
        {
            /// <summary>
            /// When true, overlay clicks and script-started closes leave the drawer open.
            /// </summary>
            public bool PersistDrawer;
            public bool BlurBackground = true;
            public bool DisableBackgroundOverlay;
        }

        public enum Position { Left, Right, Top, Bottom }
    }
}
