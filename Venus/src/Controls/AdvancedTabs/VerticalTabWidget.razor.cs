/*
 * Code-behind for one vertical tab: builds its class string from TabInfo's active state and
 * re-renders whenever the session's dark mode changes, subscribing in Initialize and unsubscribing
 * in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using WelreLio.Core;
using Venus.Model;
using static Venus.Model.FontAwesomeHelper;

namespace Venus.Controls.AdvancedTabs
{
    public partial class VerticalTabWidget : VenusComponentBase, IDisposable
    {
        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; }

        [Inject]
        private VenusSession VenusSession { get; set; }

        [Parameter]
        public TabInfo TabInfo { get; set; }

        public string FAIconClasses => Model.FontAwesomeHelper.GetFAIconClasses(TabInfo.FAIcon);

        [Parameter]
        public string ExtraClasses { get; set; }

        /// <summary>
        /// Active tabs get full opacity, the surface background, rounded left corners only and no
        /// right margin or hover change; inactive ones are 70% opaque, fully rounded, spaced by
        /// mr-1 and brighten on hover. TabInfo.ExtraClasses then ExtraClasses come last.
        /// </summary>
        internal string TabClasses
        {
            get
            {
                string cursorClass = "cursor-default";

                string opacityClass = TabInfo.IsActive
            ? "opacity-100 bg-vapp-surface-2"
            : "opacity-70 bg-transparent";

                string opacityHoverClass;
                if (TabInfo.IsActive) opacityHoverClass = "";
                else opacityHoverClass = "hover:opacity-100";
                string borderClass = TabInfo.IsActive ? "rounded-tl-lg rounded-bl-lg" : "rounded-lg";
                string marginClass = TabInfo.IsActive ? "" : "mr-1";
                string sharedClasses = "transition-all ease-out duration-150";

                // With $$ the single braces are literal text and only double braces interpolate.
                return
            $$"""
            relative w-full flex items-center px-3 py-2 {{marginClass}} lock-x-drag min-w-0 {{sharedClasses}} {{borderClass}} {{opacityHoverClass}} {{cursorClass}} {{opacityClass}} {{TabInfo.ExtraClasses}} {{ExtraClasses}}
            """;

            }
        }


        protected override void Initialize()
        {
            VenusSession.IsDarkChanged += HandleDarkModeChanged;
        }

        private Task HandleDarkModeChanged(object source, EventArgs eventArgs)
        {
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the handler so the session stops calling StateHasChanged on a disposed
        /// component.
        /// </summary>
        public void Dispose()
        {
            VenusSession.IsDarkChanged -= HandleDarkModeChanged;
        }

    }
}
