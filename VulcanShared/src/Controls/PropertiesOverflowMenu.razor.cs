/*
 * Renders the "..." button of the thought properties area as a MenuControl whose list comes from
 * the command manager's "ThoughtPropertiesOverflowMenu" menu data. SetupMenu builds that data only
 * when there is an entity source in the same brain as the cascading interaction context. It first
 * initializes InteractionManager with that context and source, then swaps in fresh menu data and
 * disposes the old data. SetupMenu runs in Initialize and again on every CascadingStateChange of
 * the context, after which the component re-renders. Clicking any item closes the menu through the
 * captured MenuControl reference. Dispose detaches the handler and releases the menu data.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

#pragma warning disable CS8618 // Injected in Blazor

namespace VulcanShared.Controls
{
    /// <summary>
    /// Overflow menu for thought properties control.  This is the "..." control that expands a context menu from the thought properties control.
    /// </summary>
    public class PropertiesOverflowMenu : VenusComponentBase, IDisposable
    {
        #region Injected Instances

        /// <summary>
        /// Supplies GetMenuData in SetupMenu, which turns the "ThoughtPropertiesOverflowMenu" key
        /// into the MenuData shown in the list.
        /// </summary>
        [Inject]
        private VulcanCommandManager VulcanCommandManager { get; set; }

        /// <summary>
        /// Passed to GetMenuData after SetupMenu initializes it with the current interaction
        /// context and entity source.
        /// </summary>
        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; }

        [Inject]
        private WelreLio.Sys.ILocalizer Localizer { get; set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// Set by the component reference capture when MenuControl renders; HideMenu uses it to
        /// close the open menu.
        /// </summary>
        private MenuControl _menuControl;

        /// <summary>
        /// Owned by this component and disposed both when SetupMenu replaces it and in Dispose. It
        /// stays null until SetupMenu first gets past its checks, and it keeps its last value
        /// whenever a later call returns early.
        /// </summary>
        private MenuData _menuData;

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the overflow menu.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MenuControl>(0);
            __builder.AddComponentParameter(1, "ButtonAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.TopRight));
            __builder.AddComponentParameter(2, "MenuAnchorPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AnchorPoint>(AnchorPoint.TopLeft));
            // Forwards this component's own OnMenuToggledCallback parameter to MenuControl, so the
            // parent hears about each open and close.
            __builder.AddComponentParameter(3, "OnMenuToggledCallback", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, OnMenuToggledCallback)));
            __builder.AddAttribute(4, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<CompactButton>(5);
                // The localized label is passed but hidden by ShowLabel false, so only the
                // ellipsis icon is visible.
                __builder2.AddComponentParameter(6, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Localizer["PropertiesDisplay.MoreActions"]));
                __builder2.AddComponentParameter(7, "ShowLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                __builder2.AddComponentParameter(8, "FAIcon", "ellipsis");
                __builder2.AddComponentParameter(9, "TextColorClasses", "text-vusr-icon hover:text-vusr-icon-hover");
                __builder2.AddComponentParameter(10, "HighlightBackgroundHoverColors", "hover:bg-vusr-btn-hover");
                __builder2.AddComponentParameter(11, "SelectedBgColorClasses", "bg-vusr-btn-active");
                __builder2.AddComponentParameter(12, "IsMenuButton", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(13, "XPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.375));
                __builder2.AddComponentParameter(14, "YPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double>(0.375));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(15, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<Venus.Controls.Menu.MenuListControl>(16);
                // Read at each render, so the list shows whatever the last successful SetupMenu
                // produced.
                __builder2.AddComponentParameter(17, "MenuData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MenuData>(_menuData));
                // HideMenu fits the Func<string, Task> the list expects; it ignores the clicked id
                // and only closes the menu.
                __builder2.AddComponentParameter(18, "OnMenuItemClickedAsync", new System.Func<string, System.Threading.Tasks.Task>(HideMenu));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddComponentReferenceCapture(19, (__value) => {
#pragma warning disable CS0436 // Type conflicts with imported type
                _menuControl = (Venus.Controls.MenuControl?)__value;
#pragma warning restore CS0436 // Type conflicts with imported type
            }
            );
            __builder.CloseComponent();
        }

        protected override void Initialize()
        {
            // Subscribing here lets later context changes rebuild the menu; Dispose removes this
            // same handler.
            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
            SetupMenu();
        }

        /// <summary>
        /// Subscribe to state change.
        /// </summary>
        private void CascadingStateChangeHandler(object? source, EventArgs? args)
        {
            // Rebuilds the menu data for the new context, then requests a render so the list shows
            // it.
            SetupMenu();
            StateHasChanged();
        }

        /// <summary>
        /// Determine if we have a thought context that is different, setup the menu data.
        /// </summary>
        public void SetupMenu()
        {
            // With no source entity there is nothing to build commands for, so the current menu
            // data is left as it is.
            if (EntityContext?.Source == null)
                return;

            // An entity from a different brain than the interaction context's BrainId is ignored,
            // which also leaves the current menu data unchanged.
            if (EntityContext?.Source.BrainId != InteractionContext.BrainId)
                return;

            // Setup key for commands
            InteractionManager.Initialize(InteractionContext, EntityContext.Source);

            // Get thought commands
            _menuData?.Dispose();
            // Runs after InteractionManager.Initialize so that the returned commands are built
            // against the current context and source.
            _menuData = VulcanCommandManager.GetMenuData("ThoughtPropertiesOverflowMenu", InteractionManager);
        }

        /// <summary>
        /// Hide menu when action is clicked.
        /// </summary>
        private Task HideMenu(string commandId)
        {
            // Relies on the reference captured during render; the list lives inside MenuControl's
            // own fragment, so the control has rendered before any item can be clicked.
            _menuControl.HideMenu();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Unsubscribing lets the interaction context drop its reference to this component and
            // stops SetupMenu from running after disposal.
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
            _menuData?.Dispose();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Used for changing context based upon what item is selected, i.e. knowledge tree item or result card.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// An attachment context so the thought can be derived from the active item, i.e. knowledge tree item or result card.
        /// </summary>
        [Parameter]
        public ContentEntityContext EntityContext { get; set; }

        /// <summary>
        /// Called when the menu is displayed or collapsed.
        /// </summary>
        [Parameter]
        public EventCallback<bool> OnMenuToggledCallback { get; set; }

        #endregion
    }
}
