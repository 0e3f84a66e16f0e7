/*
 * Shows a ThoughtTree rooted at ThoughtId, with parents and jumps shown and keyboard selection on,
 * and keeps a reference to the tree. Initialize subscribes to the interaction context's
 * DataEvicted event. For every eviction that is not a notes-only change, the tree is refreshed on
 * the component's dispatcher. DisposeAsync sets a flag and unsubscribes, and the handler checks
 * that flag so a late event does nothing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Keza.View;
using Venus;
using Ixlerio.View;

namespace VulcanShared.Controls
{
    public class MappedLinksTree : VenusComponentBase, IAsyncDisposable
    {
        [Parameter] public Guid ThoughtId { get; set; }
        [Parameter] public bool IsOnContentBackground { get; set; } = false;

        [CascadingParameter] public IInteractionContext InteractionContext { get; set; }

        [Inject] private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Filled by reference capture during render; it stays null until a render happens with a
        /// brain context, and the refresh is skipped meanwhile.
        /// </summary>
        private ThoughtTree _thoughtTree;
        /// <summary>
        /// Null-conditional access means a missing context renders nothing instead of throwing.
        /// </summary>
        private BrainContext BrainContext => InteractionContext?.BrainContext;
        private BrainSettings BrainSettings => InteractionContext?.BrainSettings;
        private Theme ContentTheme => InteractionContext?.ContentAreaTheme;

        // Flag to prevent using the context after the component is disposed.
        private bool _isDisposed = false;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (BrainContext == null)
                return;

            __builder.OpenComponent<ThoughtTree>(0);
            __builder.AddComponentParameter(1, "RootId", (Guid?)ThoughtId);
            __builder.AddComponentParameter(2, "IsOnContentBackground", IsOnContentBackground);
            __builder.AddComponentParameter(3, "ShowParentsAndJumps", true);
            __builder.AddComponentParameter(4, "EnableKeyboardSelection", true);
            __builder.AddComponentReferenceCapture(5, (__value) => _thoughtTree = (ThoughtTree)__value);
            __builder.CloseComponent();
        }

        protected override void Initialize()
        {

            // Without a context at initialization the component never subscribes, and DisposeAsync
            // skips the unsubscribe.
            if (InteractionContext != null)
            {
                InteractionContext.DataEvicted += HandleDataEvictedAsync;
            }

        }

        // Note: This method is async to match the DataEvicted delegate type
        private async Task HandleDataEvictedAsync(object sender, DataChangedEventArgs e)
        {
            // Guard: Do nothing if the component is already disposed.
            if (_isDisposed)
            {
                return;
            }

            // Null event args or a null evictor count as a data change, so the tree is refreshed.
            if (e?.Evictor?.IsNotesOnlyChange ?? false)
                return;

            // The event may be raised off the renderer's context, so the refresh is marshalled
            // through InvokeAsync.
            await this.InvokeAsync(async () =>
            {
                if (_thoughtTree != null)
                { 
                    await _thoughtTree.RefreshAsync();
                }
                    
            });
        }


        public async ValueTask DisposeAsync()
        {
            // Ensure dispose only runs once.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            // Unsubscribe from the event to stop new calls.
            if (InteractionContext != null)
            {
                InteractionContext.DataEvicted -= HandleDataEvictedAsync;
            }


            // This satisfies the compiler warning CS1998 without changing the inheritance.
            await Task.CompletedTask;
        }
    }
}
