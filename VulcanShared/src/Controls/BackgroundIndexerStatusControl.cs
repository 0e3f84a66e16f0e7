using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;

namespace VulcanShared.Controls;

/// <summary>
/// Admin panel line above the index summary: whether this server runs the background brain
/// indexer (setting WelreLio:RunBackgroundBrainIndexer).
/// </summary>
public class BackgroundIndexerStatusControl : ComponentBase
{
    [Inject] private VulcanConfiguration VulcanConfiguration { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddContent(1, "Background Brain Indexer: ");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", VulcanConfiguration.RunBackgroundBrainIndexer ? "text-vapp-accent-success" : "text-vapp-accent-danger");
        builder.AddContent(4, VulcanConfiguration.RunBackgroundBrainIndexer ? "Running" : "Off");
        builder.CloseElement();
        builder.CloseElement();
    }
}
