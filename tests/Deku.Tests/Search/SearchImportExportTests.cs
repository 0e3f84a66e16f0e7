using Deku.Controls;
using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;
using VulcanShared.Exporters;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using Xunit;

namespace Deku.Tests.Search;

public class SearchImportExportTests
{
    [Fact]
    public async Task IndexedBrain_FindsAThoughtByItsNoteText()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        // As the app's configuration has it by default: every attachment indexed, text read from files up to 50 MB.
        var configuration = services.GetRequiredService<CoreConfiguration>();
        configuration.AttachmentIndexing = AttachmentIndexing.All;
        configuration.MaxFileSizeToExtractFrom = 50 * 1000 * 1000;
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var apples = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(apples.Id, Attachment.EntityType.Thought, "Prune in late winter before the buds swell.", false, NoteType.MarkdownText);

        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });

        var results = await searcher.PerformSearchInCurrentBrainAsync("buds", 10, brain, null, new CancellationTokenSource());
        Assert.Contains(results.SearchResults, r => r.SourceId == apples.Id);
    }

    [Fact]
    public async Task OpmlImport_MakesABrainOfNormalThoughtsWithNotes()
    {
        await using var device = await TestEnvironment.StartClientAsync();
        var path = WriteImportFile("Orchard plan.opml", """
            <opml version="2.0"><head><title>Orchard plan</title></head><body>
            <outline text="Apple trees" _note="Prune in late winter."><outline text="Bramley"/></outline>
            <outline text="Pear trees"/>
            </body></opml>
            """);

        using var brain = await ImportAsync(device, new OpmlConverter(), path);

        Assert.Equal("Orchard plan", brain.Brain.Name);
        var apples = await ChildAsync(brain, brain.Brain.HomeThoughtId, "Apple trees");
        Assert.Equal(ThoughtKind.Normal, apples.Kind);
        Assert.Equal("Prune in late winter.", (await brain.GetNotesAsync(apples.Id, Attachment.EntityType.Thought)).Notes);
        // A thought without attachments has no icon to load.
        Assert.False((await ChildAsync(brain, apples.Id, "Bramley")).WillHaveIcon());
    }

    [Theory]
    [InlineData("Herb map.mm", """<map><node TEXT="Herb map"><node TEXT="Rosemary"><richcontent TYPE="NOTE"><html><body><p>Likes dry soil.</p></body></html></richcontent></node></node></map>""")]
    [InlineData("Herb map.mmap", """<ap:Map xmlns:ap="http://schemas.mindjet.com/MindManager/Application/2003"><ap:OneTopic><ap:Topic><ap:Text PlainText="Herb map"/><ap:SubTopics><ap:Topic><ap:Text PlainText="Rosemary"/><ap:NotesGroup><ap:NotesXhtmlData PreviewPlainText="Likes dry soil."/></ap:NotesGroup></ap:Topic></ap:SubTopics></ap:Topic></ap:OneTopic></ap:Map>""")]
    [InlineData("Herb map.xmind", """[{"rootTopic":{"title":"Herb map","children":{"attached":[{"title":"Rosemary","notes":{"plain":{"content":"Likes dry soil."}}}]}}}]""")]
    public async Task MindMapImports_ReadTopicsAndNotes(string fileName, string content)
    {
        await using var device = await TestEnvironment.StartClientAsync();
        var path = Path.GetExtension(fileName) == ".mm" ? WriteImportFile(fileName, content)
            : WriteZip(fileName, fileName.EndsWith(".mmap") ? "Document.xml" : "content.json", content);
        ConverterBase converter = Path.GetExtension(fileName) switch { ".mm" => new FreeMindConverter(), ".mmap" => new MmapConverter(), _ => new XMindConverter() };

        using var brain = await ImportAsync(device, converter, path);

        var rosemary = await ChildAsync(brain, brain.Brain.HomeThoughtId, "Rosemary");
        Assert.Equal("Likes dry soil.", (await brain.GetNotesAsync(rosemary.Id, Attachment.EntityType.Thought)).Notes.Trim());
    }

    [Fact]
    public async Task VersionEightBrain_ReportsFailure()
    {
        await using var device = await TestEnvironment.StartClientAsync();
        var path = WriteImportFile("Old brain.xml", "<brain/>");

        var failure = await Assert.ThrowsAsync<Exception>(() => ImportAsync(device, new JavaBrainConverter(), path));
        Assert.Contains("Version 8", failure.Message);
    }

    [Fact]
    public async Task MarkdownExport_ReadsBackThroughTheMarkdownImport()
    {
        await using var device = await TestEnvironment.StartClientAsync();
        using var brain = await OpenNewBrainAsync(device, "Garden");
        var compost = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Compost", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(compost.Id, Attachment.EntityType.Thought, "Turn it every two weeks.", false, NoteType.MarkdownText);
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Garden notes");

        Assert.True((await new MarkdownFilesBrainDataExporter().ExportAsync(brain, Guid.NewGuid(), folder, false, [], CancellationToken.None, null)).DidSucceed);
        using var imported = await ImportAsync(device, new MarkdownFilesConverter(), folder);

        var read = await ChildAsync(imported, imported.Brain.HomeThoughtId, "Compost");
        Assert.Equal("Turn it every two weeks.", (await imported.GetNotesAsync(read.Id, Attachment.EntityType.Thought)).Notes.Trim());
    }

    [Fact]
    public async Task ObsidianVault_WikiLinkBecomesAJump()
    {
        await using var device = await TestEnvironment.StartClientAsync();
        var vault = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Vault");
        Directory.CreateDirectory(Path.Combine(vault, ".obsidian"));
        Directory.CreateDirectory(Path.Combine(vault, "Plants"));
        File.WriteAllText(Path.Combine(vault, "Pruning.md"), "See [[Roses]] for pruning.");
        File.WriteAllText(Path.Combine(vault, "Plants", "Roses.md"), "Roses bloom in June.");

        using var brain = await ImportAsync(device, new ObsidianVaultConverter(), vault);

        var pruning = await ChildAsync(brain, brain.Brain.HomeThoughtId, "Pruning");
        var roses = await ChildAsync(brain, (await ChildAsync(brain, brain.Brain.HomeThoughtId, "Plants")).Id, "Roses");
        var bundle = (await brain.GetThoughtClipboardBundleAsync(null!, false)).Item;
        Assert.Contains(bundle.Links, l => l.Relation == LinkRelation.Jump && l.ThoughtIdA == pruning.Id && l.ThoughtIdB == roses.Id);
    }

    [Fact]
    public async Task BrainArchive_BackedUpOnOneDevice_RestoresOnAnother()
    {
        await using var device = await TestEnvironment.StartClientAsync();
        using var brain = await OpenNewBrainAsync(device, "Orchard");
        var pears = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Pear trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(pears.Id, Attachment.EntityType.Thought, "Conference and Comice.", false, NoteType.MarkdownText);
        var archive = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Orchard.brz");
        await device.GetRequiredService<BrainProvider>().BackupToBrainArchiveAsync(brain.Brain.AccessContext, archive, true, new Notification());

        await using var other = await TestEnvironment.StartClientAsync();
        using var restored = await ImportAsync(other, new BRZConverter(), archive);

        Assert.Equal(brain.BrainId, restored.BrainId);
        var read = await ChildAsync(restored, restored.Brain.HomeThoughtId, "Pear trees");
        Assert.Equal("Conference and Comice.", (await restored.GetNotesAsync(read.Id, Attachment.EntityType.Thought)).Notes);
    }

    [Fact]
    public async Task SearchIndex_RestoredFromItsBackup_FindsWhatItHeld()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var pears = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Pear trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });
        var lucene = (WelreLio.Search.Lucene.LuceneSearcher)searcher;
        Assert.True(await lucene.PerformHotBackupAsync());
        var backup = Assert.Single(await searcher.GetIndexBackupPathsAsync());

        Assert.True(await searcher.RestoreIndexFromBackupAsync(backup));

        var results = await searcher.PerformSearchInCurrentBrainAsync("pear", 10, brain, null, new CancellationTokenSource());
        Assert.Contains(results.SearchResults, r => r.SourceId == pears.Id);
    }

    private static string WriteImportFile(string name, string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static string WriteZip(string name, string entry, string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write(content);
        return path;
    }

    private static async Task<Thought> ChildAsync(BrainContext brain, Guid parentId, string name)
    {
        var thoughts = (await brain.GetThoughtClipboardBundleAsync(null!, false)).Item;
        var child = thoughts.NormalThoughts.Single(t => t.Name == name);
        Assert.Contains(thoughts.Links, l => l.Relation == LinkRelation.Child && l.ThoughtIdA == parentId && l.ThoughtIdB == child.Id);
        return child;
    }

    /// <summary>An import as the Importer runs it, opened as the brain page opens the brain it names.</summary>
    private static async Task<BrainContext> ImportAsync(IServiceProvider device, ConverterBase converter, string path)
    {
        var clientLogic = (ClientLogic)device.GetRequiredService<IClientLogic>();
        var brainId = await device.GetRequiredService<BrainProvider>().TryImportBrainAsync(converter, clientLogic.ClientId, Account.LOCAL_USER_ID,
            Guid.NewGuid(), null, path, _ => { }, (_, _) => { });
        var brains = await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false);
        var context = device.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, brains.Single(b => b.Id == brainId));
        return context;
    }

    private static async Task<BrainContext> OpenNewBrainAsync(IServiceProvider device, string name)
    {
        var clientLogic = (ClientLogic)device.GetRequiredService<IClientLogic>();
        var context = device.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, name))!);
        return context;
    }
}
