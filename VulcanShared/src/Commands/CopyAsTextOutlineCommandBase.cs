/*
 * Shared logic for the outline copy commands. The selected thought ids are fetched as one
 * clipboard bundle, HierarchyExporter turns the bundle into an outline string, and the clipboard
 * service writes that string as text. Subclasses only decide whether notes are included.
 */
using Keza.Model;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;

namespace VulcanShared.Commands;

public abstract class CopyAsTextOutlineCommandBase : VulcanCommandBaseAsync
{
    /// <summary>
    /// Each subclass supplies this value. It is read once per execution and passed to
    /// CopyHierarchyAsTextAsync.
    /// </summary>
    protected abstract bool IncludeNotes { get; }

    protected CopyAsTextOutlineCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute() => HasSelectedThoughts;

    protected override async Task ExecuteAsync()
    {
        await CopyHierarchyAsTextAsync(IncludeNotes);
    }

    protected async Task CopyHierarchyAsTextAsync(bool includeNotes)
    {
        var thoughtIds = InteractionManager.SelectedThoughts.Select(t => t.Id).ToList();
        var result = await BrainContext.GetThoughtClipboardBundleAsync(thoughtIds, onlyTagAndTypeLinks: false);
        var bundle = result.Item;

        var exporter = new HierarchyExporter(BrainContext, bundle);
        exporter.Process();

        var outline = await exporter.GetHierarchyAsStringAsync(includeNotes);

        await InteractionManager.ServiceProvider.GetRequiredService<IClipboardService>().SetTextAsync(outline);
    }
}
