/*
 * Hosts RelatedThoughtsControl as a fixed-width side card, hidden below the md breakpoint, for the
 * graph of the cascading interaction context. The card appears only when that graph exists and has
 * parents or jumps, and children are never shown here. It re-renders on each CascadingStateChange
 * of the context, subscribing in Initialize and unsubscribing in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;
using Venus;
using Venus.Controls;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Pages;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Model;
using WelreLio.Client.ShadowPlex;

#pragma warning disable CS8618 // These are injected in Blazor

namespace VulcanShared.Controls
{
    /// <summary>
    /// Related thoughts card.
    /// Displays parents, siblings, and jumps.
    /// </summary>
    public class RelatedThoughtsSection : VenusComponentBase, IDisposable
    {
        #region Private Methods

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Graph != null)
            {
                // This check ignores IsEditing, so a thought with no parents and no jumps gets no
                // card at all, and the add-parent and add-jump buttons are not offered here.
                if (Graph.Parents.Count > 0 || Graph.Jumps.Count > 0)
                {
                    __builder.OpenElement(0, "div");
                    __builder.AddAttribute(1, "id", "related-thoughts");
                    __builder.AddAttribute(2, "class", "w-64 h-full flex-shrink-0 hidden md:block");
                    __builder.OpenElement(3, "div");
                    __builder.AddAttribute(4, "class", "border-vapp-border bg-vapp-surface-2 border-t border-vapp-border transition-colors ease-out duration-300 p-2 overflow-y-auto h-full");
                    __builder.OpenComponent<RelatedThoughtsControl>(5);
                    __builder.AddComponentParameter(6, "IsEditing", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsEditing));
                    __builder.AddComponentParameter(7, "NavState", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<NavState>(NavState));
                    __builder.AddComponentParameter(8, "ShowChildren", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                    // Editing swaps the sibling groups for the add buttons, because ShowSiblings
                    // and ShowAddControl are always opposite.
                    __builder.AddComponentParameter(9, "ShowSiblings", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!IsEditing));
                    __builder.AddComponentParameter(10, "ShowAddControl", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsEditing));
                    __builder.AddComponentParameter(11, "ForceBrainPageReloadAsync", (System.Func<System.Threading.Tasks.Task>)(() =>
                    {
                        // A reload request from the inner control becomes a rerender of the
                        // interaction context with the argument false.
                        return InteractionContext.RerenderAsync(false);
                    }
                    ));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }

        protected override void Initialize()
        {
            // Paired with the removal in Dispose, so the context stops calling this component once
            // it is gone.
            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        }

        public void Dispose()
        {
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        }

        /// <summary>
        /// Subscribe to state change.
        /// </summary>
        private void CascadingStateChangeHandler(object? source, EventArgs? args)
        {
            // Graph and NavState are read live from InteractionContext, so a plain re-render picks
            // up the new state.
            StateHasChanged();
        }

        #endregion

        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        public ThoughtGraph Graph => InteractionContext.Graph;

        public NavState NavState => InteractionContext.NavState;

        [Parameter]
        public bool IsEditing { get; set; }
    }
}
