using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Controls;

/// <summary>
/// The tags of the thought in EntityContext as a row of chips; clicking a chip activates that tag
/// thought. Nothing is rendered for a thought without tags.
/// </summary>
public class TagsSection : VenusComponentBase
{
    [Parameter] public ContentEntityContext? EntityContext { get; set; }

    [CascadingParameter] public IInteractionContext InteractionContext { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var tags = EntityContext?.TagThoughts;
        if (tags == null || tags.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-wrap gap-1 pt-1");
        foreach (var tag in tags)
        {
            builder.OpenElement(2, "span");
            builder.SetKey(tag.Id);
            builder.AddAttribute(3, "class", "px-2 py-0.5 text-sm rounded-full border border-vapp-border cursor-pointer hover:bg-vusr-btn-hover");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InteractionContext.BrainContext.ActivateThoughtAsync(tag.Id)));
            builder.AddContent(5, tag.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
