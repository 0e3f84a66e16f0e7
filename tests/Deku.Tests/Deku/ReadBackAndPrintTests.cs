using Microsoft.Extensions.DependencyInjection;
using Venus.Model;
using VulcanShared;
using VulcanShared.Exporters;
using VulcanShared.Model;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Deku;

/// <summary>
/// What the import/export dialog, the upload controls' folder picker and the print buttons rest
/// on, through the app as MauiProgram builds it (the one app of ShareImportAndCleanupTests, whose
/// tests these take turns with).
/// </summary>
[Collection(nameof(ShareImportAndCleanupTests))]
public class ReadBackAndPrintTests
{
    /// <summary>Queues the paths as the import dialog does and waits for the importer's "complete" notification.</summary>
    private static async Task<Guid> ImportAsync(IServiceProvider services, ImportType importType, BrainContext? openBrain, string path, Func<Task<Guid>> findBrainAsync)
    {
        var clientInfo = services.GetRequiredService<VulcanClientInfo>();
        services.GetRequiredService<Importer>().QueueImports(clientInfo.ClientId, Account.LOCAL_USER_ID, importType, null, openBrain, [path],
            services.GetRequiredService<ILocalizerSingleton>());
        var brainId = Guid.Empty;
        await TestEnvironment.WaitForAsync(async () => (brainId = await findBrainAsync()) != Guid.Empty
            && clientInfo.Notifications.Any(n => n.Type == NotificationType.Success && n.Url == $"/brain/{brainId}"));
        return brainId;
    }

    private static async Task<BrainContext> OpenAsync(IServiceProvider services, Guid brainId)
    {
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false)).Single(b => b.Id == brainId);
        var context = services.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, brain);
        return context;
    }

    private static async Task<List<string>> ChildNamesAsync(BrainContext brain, Guid thoughtId) =>
        (await brain.GetThoughtGraphAsync(thoughtId)).Data.Children.Select(t => t.Name!).Order().ToList();

    [Fact]
    public async Task BrainArchiveBackup_ReadsBackByItsRestore()
    {
        var services = await ShareImportAndCleanupTests.App.GetValueAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var apples = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apples", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var archive = Path.Combine(Directory.CreateTempSubdirectory("deku-backup-").FullName, "Orchard.brz");
        await services.GetRequiredService<BrainProvider>().BackupToBrainArchiveAsync(brain.Brain.AccessContext, archive, false, null!);
        await brain.DeleteThoughtAsync(apples.Id);
        var brainId = brain.BrainId;
        brain.Dispose();

        await ImportAsync(services, ImportType.BrainArchive, null, archive, () => Task.FromResult(brainId));

        using var restored = await OpenAsync(services, brainId);
        Assert.Equal(["Apples"], await ChildNamesAsync(restored, restored.Brain.HomeThoughtId));
    }

    [Fact]
    public async Task ExportedFolders_ReadBackAsABrainOfTheSameTree()
    {
        var services = await ShareImportAndCleanupTests.App.GetValueAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Meadow");
        var flowers = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Flowers", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.CreateThoughtAsync(flowers.Id, LinkRelation.Child, "Poppies", ThoughtKind.Normal, null, false, false, false);
        // Exported into the folder the folder picker answers, and read back from the copy that the
        // picker hands a folder upload.
        var folder = Directory.CreateDirectory(Path.Combine(Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory, "Picked folder")).FullName;
        Assert.True((await new FolderBrainDataExporter(null).ExportAsync(brain, Guid.NewGuid(), folder, false, [], CancellationToken.None, null)).DidSucceed);
        var picked = Assert.Single(await services.GetRequiredService<IPlatformUtilities>().HandleOpenFileFolderPickerAsync(null!, true, false));
        Assert.NotEqual(folder, picked);

        var clientLogic = services.GetRequiredService<IClientLogic>();
        var brainId = await ImportAsync(services, ImportType.Folders, null, picked, async () =>
            (await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false)).SingleOrDefault(b => b.Name == "Picked folder")?.Id ?? Guid.Empty);

        using var readBack = await OpenAsync(services, brainId);
        var meadow = Assert.Single((await readBack.GetThoughtGraphAsync(readBack.Brain.HomeThoughtId)).Data.Children, t => t.Name == "Meadow");
        var readFlowers = Assert.Single((await readBack.GetThoughtGraphAsync(meadow.Id)).Data.Children);
        Assert.Equal("Flowers", readFlowers.Name);
        Assert.Equal(["Poppies"], await ChildNamesAsync(readBack, readFlowers.Id));
        // The imported brain took a key of its own: a brain made after it gets another.
        using var next = await TestEnvironment.OpenNewBrainAsync(services, "Greenhouse");
    }

    [Fact]
    public async Task TextOutline_PutsEachTopLevelLineUnderTheActiveThought()
    {
        var services = await ShareImportAndCleanupTests.App.GetValueAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Allotment");
        await brain.ActivateThoughtAsync(brain.Brain.HomeThoughtId);
        var path = Path.Combine(Directory.CreateTempSubdirectory("deku-outline-").FullName, "beds.txt");
        await File.WriteAllTextAsync(path, "Vegetables\n\tBeans\nHerbs\n\tBasil\n");

        await ImportAsync(services, ImportType.TextFile, brain, path, () => Task.FromResult(brain.BrainId));

        Assert.Equal(["Herbs", "Vegetables"], await ChildNamesAsync(brain, brain.Brain.HomeThoughtId));
    }

    [Fact]
    public async Task PrintedNotes_GoToThePrintServicesFile()
    {
        var services = await ShareImportAndCleanupTests.App.GetValueAsync();
        var prints = Directory.CreateTempSubdirectory("deku-prints-").FullName;
        Environment.SetEnvironmentVariable("PRINT_FOLDER", prints);

        Assert.True(await services.GetRequiredService<IDekuBridge>().PrintNotesAsync("<html><body><ul><li>Water the tomatoes</li></ul></body></html>", new NotePrintOptions()));

        using var printed = UglyToad.PdfPig.PdfDocument.Open(Assert.Single(Directory.GetFiles(prints)));
        Assert.Contains("Water the tomatoes", string.Join(" ", printed.GetPage(1).GetWords().Select(word => word.Text)));
    }
}
