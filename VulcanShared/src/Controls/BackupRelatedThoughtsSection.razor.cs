/*
 * Renders a related-thoughts panel for the cascaded interaction context's graph, configuring a
 * nested RelatedThoughtsControl from the context's edit mode and navigation state. It subscribes
 * to the context's cascading state-change event in Initialize, re-renders on each event, and
 * unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading.Tasks;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model.Transient;
using Venus;

namespace VulcanShared.Controls
{
    public class BackupRelatedThoughtsSection : VenusComponentBase, IDisposable
    {
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }
        public bool IsEditing => InteractionContext.IsEditing;
        public ThoughtGraph Graph => InteractionContext.Graph;
        public NavState NavState => InteractionContext.NavState;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Renders nothing unless in edit mode or the graph has a parent or jump; for example,
            // viewing with zero parents and zero jumps gives an empty render.
            if (!(IsEditing || Graph.Parents.Count > 0 || Graph.Jumps.Count > 0))
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "backup-related-thoughts");
            builder.AddAttribute(2, "class", "block md:hidden w-full");
            builder.OpenElement(3, "div");
            builder.OpenComponent<RelatedThoughtsControl>(4);
            builder.AddComponentParameter(5, "NavState", NavState);
            builder.AddComponentParameter(6, "ShowChildren", false);
            // Siblings and the add control are inverse flags: siblings show only outside edit
            // mode, the add control only inside it.
            builder.AddComponentParameter(7, "ShowSiblings", !IsEditing);
            builder.AddComponentParameter(8, "ShowAddControl", IsEditing);
            builder.AddComponentParameter(9, "ForceBrainPageReloadAsync",
                new Func<Task>(() => InteractionContext.RerenderAsync(false)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void Initialize()
        {
            // Change events
            InteractionContext.CascadingStateChange += CascadingStateChangeHandler;
        }

        public void Dispose()
        {
            // Matches the subscription in Initialize so the context stops calling StateHasChanged
            // on a disposed component.
            InteractionContext.CascadingStateChange -= CascadingStateChangeHandler;
        }

        private void CascadingStateChangeHandler(
            object source,
            EventArgs args)
        {
            StateHasChanged();
        }
    }
}
