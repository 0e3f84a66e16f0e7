/*
 * Hosts BrainBoxControl in a draggable BaseDialog that starts hidden. Its bottom area has a button
 * that closes the dialog and asks the cascaded interaction context to navigate to the BrainBox
 * page. Show, Hide and IsShowing delegate to the BaseDialog reference captured on render. Because
 * they use null-conditional access, before that render they do nothing, and IsShowing reports
 * false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using VulcanShared.Models;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs
{
    public class BrainBoxDialog : ComponentBase
    {
        [Inject]
        private VenusSession VenusSession { get; set; } = null!;

        /// <summary>
        /// Parent-provided <see cref="IInteractionContext"/>. When set and it has a <see cref="IInteractionContext.Brain"/>,
        /// the "Open BrainBox Page" action raises the context's <see cref="IInteractionContext.OnNavigateToBrain"/> event
        /// to open the BrainBox page. If <see langword="null" />, the action only closes the dialog.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext? InteractionContext { get; set; }

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

        [Inject]
        private ILocalizer Localizer { get; set; } = null!;

        private BaseDialog? _brainBoxBaseDialog;

        /// <summary>
        /// Gets whether the dialog is currently showing.
        /// </summary>
        public bool IsShowing => _brainBoxBaseDialog?.IsShowing ?? false;

        /// <summary>
        /// Sequence numbers 0 to 17 are shared with BuildDialogContent and BuildBottomContent and
        /// must stay unique across all three.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BaseDialog>(0);
            builder.AddComponentParameter(1, "StartVisible", false);
            builder.AddComponentParameter(2, "Title", Localizer["BrainBoxPage.BrainBox", 0]);
            builder.AddComponentParameter(3, "ShowCloseDialogButton", true);
            builder.AddComponentParameter(4, "Settings", new BaseDialog.DialogSettings
            {
                IsFullPageWidthWhenNarrow = true,
                IsDraggable = true,
                BlurBackground = false
            });
            // Auto-focus is disabled for mobile users.
            builder.AddComponentParameter(5, "DisableAutoFocus", VenusSession.IsMobileUser);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildDialogContent);
            builder.AddAttribute(8, "BottomFragment", (RenderFragment)BuildBottomContent);
            // The captured reference is what Show, Hide and IsShowing forward to.
            builder.AddComponentReferenceCapture(17, value => _brainBoxBaseDialog = (BaseDialog)value);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BrainBoxControl>(7);
            builder.CloseComponent();
        }

        private void BuildBottomContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(9, "div");
            // The Tailwind-style classes hide the whole bottom area, including the open-page
            // button, below the sm breakpoint.
            builder.AddAttribute(10, "class", "hidden sm:block");
            builder.AddMarkupContent(11, "<hr class=\"text-vapp-border\">");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "my-2 btn-quiet w-fit mx-auto");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBrainBoxPageAsync));
            builder.AddMarkupContent(15, "<i class=\"fas fa-fw fa-arrow-up-right-from-square pr-1\"></i>");
            builder.AddContent(16, Localizer["BrainBoxPage.OpenBrainBoxPage", 0]);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows the BrainBox dialog.
        /// </summary>
        public void Show()
        {
            // Queues a rerender of this component before the dialog is asked to show.
            StateHasChanged();
            // Before the first render the reference is null, and this call does nothing.
            _brainBoxBaseDialog?.Show();
        }

        /// <summary>
        /// Hides the BrainBox dialog.
        /// </summary>
        public void Hide()
        {
            _brainBoxBaseDialog?.Hide();
        }

        private async Task OpenBrainBoxPageAsync()
        {
            // Hiding first means the dialog closes even when no navigation follows.
            Hide();

            if (InteractionContext is not null && InteractionContext.Brain is not null)
            {
                // Raises the navigation event for the "/brainbox" route with the platform's
                // IsVulcan flag and two false flags, as defined by NavigateToBrainEventArgs.
                await InteractionContext.OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs("/brainbox", BackendPlatformInfo.IsVulcan, false, false));
            }
        }
    }
}
