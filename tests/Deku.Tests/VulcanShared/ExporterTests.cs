using VulcanShared.Exporters;
using WelreLio.Client;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class ExporterTests
{
    [Fact]
    public async Task TextOutline_IndentsEachChildUnderItsParent()
    {
        await Core.LocalizationTests.Initialized;
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var garden = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        await brain.CreateThoughtAsync(garden.Id, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        var result = await new TextOutlineBrainDataExporter().ExportAsync(brain, Guid.NewGuid(), path, false, [], CancellationToken.None, null);

        Assert.True(result.DidSucceed, result.Message);
        var text = File.ReadAllText(path);
        File.Delete(path);
        Assert.Equal("Projects\n\tGarden\n\t\tTomatoes\n", text);
    }

    private static async Task<Thought> ChildAsync(BrainContext brain, string name) =>
        (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

    [Fact]
    public async Task FolderExport_CancelledIntoAFolderThatHeldFiles_KeepsThem()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        await ChildAsync(brain, "Apples");
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "Shopping list.txt"), "Pears");
        using var cancel = new CancellationTokenSource();

        // Cancelled once the folder output has begun (its progress starts at 5).
        var result = await new FolderBrainDataExporter(null).ExportAsync(brain, Guid.NewGuid(), folder, false, [], cancel.Token,
            (_, percent) => { if (percent >= 5) cancel.Cancel(); });

        Assert.False(result.DidSucceed);
        Assert.Equal("Pears", File.ReadAllText(Path.Combine(folder, "Shopping list.txt")));
    }

    [Fact]
    public async Task FolderExport_WritesPlainTextNotes()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var apples = await ChildAsync(brain, "Apples");
        await brain.SaveNotesAsync(apples.Id, Attachment.EntityType.Thought, "Pick in October.", false, NoteType.PlainText);
        var folder = Directory.CreateTempSubdirectory().FullName;

        var result = await new FolderBrainDataExporter(null).ExportAsync(brain, Guid.NewGuid(), folder, false, [], CancellationToken.None, null);

        Assert.True(result.DidSucceed, result.Message);
        Assert.Equal("Pick in October.", File.ReadAllText(Path.Combine(folder, "Orchard", "Apples", "Notes.md")));
    }

    [Fact]
    public async Task MarkdownFilesExport_CancelledWhileWriting_ReportsCancelled()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        await ChildAsync(brain, "Apples");
        using var cancel = new CancellationTokenSource();

        // Cancelled after the first thought is written (the write loop reports from 20 on).
        var result = await new MarkdownFilesBrainDataExporter().ExportAsync(brain, Guid.NewGuid(), Directory.CreateTempSubdirectory().FullName,
            false, [], cancel.Token, (_, percent) => { if (percent > 20 && percent < 100) cancel.Cancel(); });

        Assert.False(result.DidSucceed);
    }
}
