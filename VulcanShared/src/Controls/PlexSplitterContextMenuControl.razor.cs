/*
 * Shows the context menu for splitter bars as a MenuListControl, using menu data the command
 * manager builds under the name "PlexSplitterContextMenu". Initialize gives the cascaded
 * interaction context to the interaction manager before passing that manager to GetMenuData.
 * Clicks go straight to OnCommandClickedAsync, and Dispose releases the menu data.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Pages;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Context menu for splitter bars between Plex panes.
    /// </summary>
    public partial class PlexSplitterContextMenuControl : VenusComponentBase, IDisposable
    {
        [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }
        [Parameter] public Func<string, Task>? OnCommandClickedAsync { get; set; }

        [Inject] private VulcanCommandManager VulcanCommandManager { get; set; } = default!;
        [Inject] private VulcanInteractionManager InteractionManager { get; set; } = default!;

        #region RAZOR CODE
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MenuListControl>(0);
            __builder.AddComponentParameter(1, "MenuData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MenuData>(_plexSplitterContextMenuData));
            __builder.AddComponentParameter(2, "OnMenuItemClickedAsync", OnCommandClickedAsync);
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
        #endregion

        protected override void Initialize()
        {
            InteractionManager.Initialize(InteractionContext);
            _plexSplitterContextMenuData = VulcanCommandManager.GetMenuData("PlexSplitterContextMenu", InteractionManager);
        }

        /// <summary>
        /// This field is assigned in Initialize; the null check in Dispose covers the case where
        /// Initialize never ran.
        /// </summary>
        private MenuData _plexSplitterContextMenuData = default!;

        public void Dispose()
        {
            _plexSplitterContextMenuData?.Dispose();
        }
    }
}
