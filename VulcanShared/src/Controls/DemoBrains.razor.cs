/*
 * Renders one BrainIconControl per sample brain; the class summary above describes the click and
 * right-click behaviour. The IDs come from the static _brainIds list, which SetBrains fills and
 * every instance shares. InitializeAsync first hands PageContext to the interaction manager. It
 * then uses the PublicBrains parameter when that is non-empty, and otherwise resolves each stored
 * ID through BrainProvider, logging and skipping any it cannot resolve.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Pages;
using VulcanShared.Model;
using WelreLio.Client;
using Venus;
using WelreLio.Core.Model;
using WelreLio.Core;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Shows one icon per sample brain; a click navigates to welrelio and a right-click is passed
    /// to the optional context menu handler.
    /// </summary>
    public class DemoBrains : VenusComponentBase
    {
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.DemoBrains");

        [Inject]
        private BackendPlatformInfo BackendPlatformInfo { get; set; }
        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; }
        [Inject]
        private BrainProvider BrainProvider { get; set; }

        [CascadingParameter]
        public IPageContext PageContext { get; set; }
        [Parameter]
        public List<ExtendedBrainInfo> PublicBrains { get; set; } = new();
        [Parameter]
        public Func<MouseEventArgs, ExtendedBrainInfo, Task> OnContextMenuAsync { get; set; }

        private List<ExtendedBrainInfo> _publicBrains = new();
        /// <summary>
        /// Static, so the IDs set through SetBrains apply to all DemoBrains instances.
        /// </summary>
        private static List<Guid> _brainIds = new();

        /// <summary>
        /// Replaces the stored IDs in place rather than swapping the list, so callers still holding
        /// the list from GetPublicBrainIds see the new contents.
        /// </summary>
        public static void SetBrains(List<Guid> brainIds)
        {
            _brainIds.Clear();
            _brainIds.AddRange(brainIds);
        }

        /// <summary>
        /// Returns the shared list itself, so changes made by the caller alter what later instances
        /// load.
        /// </summary>
        public static List<Guid> GetPublicBrainIds()
        {
            return _brainIds;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            foreach (var brain in _publicBrains)
            {
                builder.OpenComponent<BrainIconControl>(0);
                builder.AddComponentParameter(1, "Brain", brain);
                builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, () => SelectBrainAsync(brain)));
                // The icon gets a null handler when no context menu handler is supplied.
                builder.AddComponentParameter(3, "OnContextMenuAsync", OnContextMenuAsync == null
                    ? null
                    : new Func<MouseEventArgs, Task>(evt => ContextMenuAsync(evt, brain)));
                builder.CloseComponent();
            }
        }

        protected override async Task InitializeAsync()
        {
            InteractionManager.Initialize(PageContext);

            // A non-empty PublicBrains parameter is used as given; the stored IDs are looked up
            // only when it is empty.
            if (PublicBrains.Count > 0)
            {
                _publicBrains = PublicBrains;
            }
            else
            {
                foreach (var brainId in _brainIds)
                {
                    // Brains that resolve to null are left out of the rendered icons, and a
                    // warning is logged instead.
                    var brain = await BrainProvider.TryGetBrainAsync(Guid.Empty, brainId);
                    if (brain != null)
                    {
                        _publicBrains.Add(brain);
                        continue;
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"Failed to get brain info for brain {brainId}"));
                    }
                }
            }
        }

        private async Task SelectBrainAsync(ExtendedBrainInfo brain)
        {
            // Navigation uses the route built from the brain's ID, together with the backend's
            // IsVulcan flag.
            await this.InteractionManager.HandleNavigateToBrainAsync(
                new NavigateToBrainEventArgs(
                    Utils.GetBrainRoute(brain.Id),
                    BackendPlatformInfo.IsVulcan
                )
            );
        }

        private async Task ContextMenuAsync(MouseEventArgs evt, ExtendedBrainInfo brain)
        {
            // Checked again here, because the parameter can change to null after the icons were
            // rendered with a handler.
            if (OnContextMenuAsync == null)
            {
                return;
            }
            await OnContextMenuAsync.Invoke(evt, brain);
        }
    }
}
