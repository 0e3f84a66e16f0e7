/*
 * Renders a hidden deck of ThoughtControl components, then asks the JavaScript animator to show
 * them as expand results. A caller passes the thought id, thoughts, links, NavState and settings
 * to ShowExpandResults, which stores them and requests a render. BuildRenderTree draws from the
 * stored list, and OnAfterRender sends the id and links to the script.
 */
using VulcanShared.Control;
using Venus;
using VulcanShared.Controls;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using WelreLio.Core.Model;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Sys;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

public class PlexControlHelper : Microsoft.AspNetCore.Components.ComponentBase
{
    private System.Guid _thtId;
    private List<Thought>? _thoughts;
    [AllowNull] private List<PlexControl.JSLink> _jsLinks;
    private NavState _navState;
    private BrainSettings _brainSettings;

    [Microsoft.AspNetCore.Components.Inject]
    private VulcanJS VulcanJS { get; set; }

    [Microsoft.AspNetCore.Components.CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hidden");
        builder.AddAttribute(2, "id", "expand-deck");
        // Before any thoughts are supplied, only the empty hidden div is rendered.
        if (_thoughts != null)
        {
            foreach (Thought thought in _thoughts)
            {
                // Every loop pass reuses sequence numbers 3 to 9, so Blazor's diff matches the
                // thought components by their position.
                builder.OpenComponent<ThoughtControl>(3);
                builder.AddComponentParameter(4, "Class", "tht expand");
                builder.AddComponentParameter(5, "Thought", thought);
                // _navState is set in the same call as _thoughts, so it has been assigned whenever
                // this loop runs.
                builder.AddComponentParameter(6, "DisplayName", _navState.DisplayNameForThoughtId(thought.Id));
                builder.AddComponentParameter(7, "ShowIconPlaceholder", false);
                builder.AddComponentParameter(8, "DoNotWrap", true);
                builder.AddComponentParameter(9, "DisableMultiSelect", true);
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
    }

    protected override void OnAfterRender(bool firstRender ) 
    {
        // This runs after every render, not only the first, so the script is called again on each
        // re-render; the id is sent as a string.
        VulcanJS.PlexAnimatorInvokeVoidAsync("showExpandResults", $"{_thtId}", _jsLinks).EnableExceptionLogging();
    }

    public void ShowExpandResults(System.Guid thtId, List<Thought>? thoughts, List<PlexControl.JSLink> jsLinks, NavState navState, BrainSettings brainSettings)
    {
        _navState = navState;
        this._thoughts = thoughts;
        this._jsLinks = jsLinks;
        this._brainSettings = brainSettings;
        _thtId = thtId;

        StateHasChanged();
    }
}
