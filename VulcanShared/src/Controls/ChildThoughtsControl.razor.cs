/*
 * Lists the active thought's child thoughts from the cascaded context's NavState graph, with an
 * add-child button while the context is in edit mode. The block renders only when there is at
 * least one child or editing is on. With editing on and no children, a note naming the active
 * thought takes the place of the list. Each child is rendered as a ThoughtControl with a callback
 * that forces the context to rerender. The control subscribes to the context's cascading state
 * change in Initialize, rerenders on each change, and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using static VulcanShared.Model.VulcanClientInfo;
using WelreLio.Client;
using Venus;

namespace VulcanShared.Controls
{
    public class ChildThoughtsControl : VenusComponentBase, IDisposable
    {
        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
        [Inject] private ILocalizer Localizer { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Nothing in this class sets IsEditing, so it stays false; child controls and
        /// ShowAddControl read the edit state from the context instead.
        /// </summary>
        private bool IsEditing;

        /// <summary>
        /// Each read builds a new delegate that calls RerenderAsync(true) on the context. Every
        /// child receives it as a parameter.
        /// </summary>
        public Func<Task> ForceBrainPageReloadAsync => () => InteractionContext.RerenderAsync(true);

        protected override void Initialize()
        {
            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        }

        public void Dispose()
        {
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        }

        private void CascadingStateChangeHandler(object source, EventArgs args)
        {
            StateHasChanged();
        }

        /// <summary>
        /// These properties resolve through the context on every access, so every read reflects the
        /// context's current navigation state and edit flag.
        /// </summary>
        public NavState NavState => InteractionContext.NavState;
        public bool ShowAddControl => InteractionContext.IsEditing;
        public BrainContext BrainContext => InteractionContext.BrainContext;
        private ThoughtGraph Graph => NavState.Graph;
        private Guid ThoughtId => Graph.ActiveThought.Id;

        /// <summary>
        /// Column width follows the child count. For example, 0 or 1 child gives no style and a
        /// single column, 3 children give 18rem columns, and 7 children give 12rem columns, so more
        /// columns fit across the same width.
        /// </summary>
        private string ColumnsStyle
        {
            get
            {
                if (NavState.Graph.Children.Count <= 1)
                {
                    return "";
                }
                else if (NavState.Graph.Children.Count <= 4)
                {
                    return "columns: 18rem;";
                }
                else
                {
                    return "columns: 12rem;";
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing is rendered at all when the active thought has no children and the context
            // is not editing.
            if (Graph.Children.Count > 0 || ShowAddControl)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "id", "child-thoughts");
                builder.AddAttribute(2, "class", "flex flex-col gap-2");

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "p-2 border-t border-vapp-border-subtle bg-vapp-surface-1");

                if (ShowAddControl)
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "btn-quiet bg-vapp-surface-2 hover:bg-vapp-surface-2-mediumlight text-vapp-text-primary text-sm mb-4");
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                    {
                        // ThoughtId is evaluated when the button is clicked, not when it is
                        // rendered, so linking always starts from the active thought at click
                        // time.
                        await InteractionContext.StartLinkingAsync(ThoughtId, LinkRelation.Child);
                    }));
                    builder.AddMarkupContent(8, "<i class=\"fas fa-plus pr-2\"></i>");
                    builder.AddContent(9, Localizer["ChildThoughtsControl.AddChild"]);
                    builder.CloseElement();
                }

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "style", ColumnsStyle);

                if (Graph.Children.Count > 0)
                {
                    foreach (var thought in NavState.Graph.Children)
                    {
                        // The same sequence numbers repeat on each loop iteration. Without a key,
                        // Blazor matches children across renders by position.
                        builder.OpenComponent<ThoughtControl>(12);
                        builder.AddComponentParameter(13, "Thought", thought);
                        builder.AddComponentParameter(14, "DisplayName", NavState.DisplayNameForThoughtId(thought.Id));
                        builder.AddComponentParameter(15, "LinkRelation", LinkRelation.Child);
                        builder.AddComponentParameter(16, "AddPadding", true);
                        builder.AddComponentParameter(17, "ShowRelatedThoughtEditMenuOnClick", InteractionContext.IsEditing);
                        builder.AddComponentParameter(18, "ForceBrainPageReloadAsync", ForceBrainPageReloadAsync);
                        builder.CloseComponent();
                    }
                }
                else
                {
                    // Reached only in edit mode with zero children, because of the outer
                    // condition.
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "text-sm text-vapp-text-primary-light");
                    builder.AddContent(21, Localizer["ChildThoughtsControl.GroupedChildThoughtsDisplay"]);
                    builder.AddContent(22, " ");
                    builder.OpenElement(23, "i");
                    // Shows the active thought's cleaned-up name in italics after the localized
                    // text, followed by a literal period.
                    builder.AddContent(24, Graph.ActiveThought.CleanedUpName);
                    builder.CloseElement();
                    builder.AddMarkupContent(25, ".\n                    ");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
