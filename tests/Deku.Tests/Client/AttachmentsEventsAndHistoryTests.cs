using Microsoft.Extensions.DependencyInjection;
using Vulcan.Model;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using WelreLio.Client;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Xunit;

namespace Deku.Tests.Client;

public class AttachmentsEventsAndHistoryTests
{
    // A web address attached to a thought gives the thought the web address icon (the plex's
    // handle for the attachment's menu); a rename makes the page showing the thought list its
    // attachments again; removing the attachment takes the icon away.
    [Fact]
    public async Task WebAddress_GivesItsThoughtTheIcon_ARenameRefreshesTheThought_AndRemovingItTakesTheIconAway()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Roses", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        const string url = "https://roses.example/care";
        var attachment = (await brain.AttachPathsToExistingEntityAsync(thought, BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.External, url),
            AttachmentConflictResolution.KeepBoth, false, false, url)).Data.Attachments[0];

        var withIcon = (await brain.GetThoughtAsync(thought.Id, false)).Thought;
        Assert.Equal(ThoughtIconType.UrlIcon, withIcon.ThoughtIconInfo.ThoughtIconType);
        Assert.Equal(new ImageRequest { RequestType = ImageRequestType.Icon, Path = "Url" }, brain.BrainGraph.ResolveThoughtIconImageRequest(withIcon));

        var evictors = new List<Evictor>();
        brain.BrainGraph.DataEvicted += (_, e) => { evictors.Add(e.Evictor); return Task.CompletedTask; };
        await brain.SetAttachmentNameAsync("Rose care", attachment.Id);
        Assert.Contains(evictors, e => e.SourceIdsNeedingContentRefresh.Contains(thought.Id));

        await brain.RemoveAttachmentAsync(attachment.Id);
        Assert.Equal(ThoughtIconType.NoIcon, (await brain.GetThoughtAsync(thought.Id, false)).Thought.ThoughtIconInfo.ThoughtIconType);
    }

    // An event made for a thought reaches the timeline that already holds its day and the
    // thought's own list (its event count tells the content area to look); deleting it (the
    // event is cancelled) takes it off both.
    [Fact]
    public async Task EventForAThought_ReachesTheLoadedTimelineAndTheThought_AndDeletingItTakesItOffBoth()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Roses", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var day = new DateTime(2026, 9, 1, 0, 0, 0, DateTimeKind.Local);
        Assert.Empty((await brain.GetCalendarEventsAsync(day.AddDays(-1), day.AddDays(2))).CalendarEvents);

        var calendarEvent = CalendarEvent.CreateNew(Guid.NewGuid(), brain.BrainId);
        (calendarEvent.Summary, calendarEvent.LocalStartDateTime, calendarEvent.LocalEndDateTime) = ("Feed roses", day.AddHours(11), day.AddHours(12));
        (calendarEvent.SourceId, calendarEvent.SourceType, calendarEvent.ReminderMinutes) = (thought.Id, CalendarEvent.EntityType.Thought, 10);
        await brain.CreateCalendarEventAsync(calendarEvent);

        Assert.Equal("Feed roses", Assert.Single((await brain.GetCalendarEventsAsync(day.AddDays(-1), day.AddDays(2))).CalendarEvents).Summary);
        Assert.Single((await brain.GetCalendarEventsForSourceAsync(thought.Id)).CalendarEvents);
        Assert.Equal(1, (await brain.GetThoughtAsync(thought.Id, false)).Thought.ThoughtIconInfo.EventCount);

        await brain.SaveCalendarEventAsync(calendarEvent, CalendarEventUpdateInfo.Cancel, RecurringEventHandling.AllInstances);
        Assert.Empty((await brain.GetCalendarEventsAsync(day.AddDays(-1), day.AddDays(2))).CalendarEvents);
        Assert.Empty((await brain.GetCalendarEventsForSourceAsync(thought.Id)).CalendarEvents);
        Assert.Equal(0, (await brain.GetThoughtAsync(thought.Id, false)).Thought.ThoughtIconInfo.EventCount);
    }

    // A BrainBox item's actions menu, bound to the item in the user's meta brain as the BrainBox
    // lists it, offers filing it; Add as Child Thought makes the item a child of the page's active
    // thought, web address and all, and takes it out of the BrainBox.
    [Fact]
    public async Task BrainBoxItemsMenu_OffersFilingIt_AndAddAsChild_FilesItUnderTheActiveThought()
    {
        var services = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var home = brain.Brain.HomeThoughtId;
        await brain.ActivateThoughtAsync(home);
        var metaBrains = services.GetRequiredService<MetaBrainManager>();
        const string url = "https://garden.example/tomatoes";
        await metaBrains.AttachUrlToInboxAsync(brain.Brain.UserId, "Tomato guide", url);
        using var metaBrain = await metaBrains.GetMetaBrainContextAsync(brain.Brain.UserId);
        var item = Assert.Single(await MetaBrainManager.RetrieveAttachmentsAsync(metaBrain, brain.Brain.UserId));

        // As DekuStartup readies the command manager, and as the item's menu binds it.
        await using var scope = services.CreateAsyncScope();
        var configuration = TestEnvironment.CreateConfiguration();
        var manager = new VulcanCommandManager(new global::Venus.Services.IconProvider(), new ApplicationFilePathResolver(configuration,
            new WelreLio.Core.FileSystem.CoreFilePathResolver(TestEnvironment.Platform, configuration)), TestEnvironment.Platform, new KeyboardShortcutMapper());
        manager.Initialize(typeof(global::Deku.Services.Commands.MainMenu.File.ManageEndpointsCommand).Assembly);
        var page = System.Reflection.DispatchProxy.Create<IInteractionContext, global::Deku.Tests.VulcanShared.BrainViewTests.Recorder>();
        ((global::Deku.Tests.VulcanShared.BrainViewTests.Recorder)(object)page).Brain = brain;
        var interaction = scope.ServiceProvider.GetRequiredService<VulcanInteractionManager>();
        interaction.Initialize(page, attachment: item, brainContextOverride: metaBrain);
        using var menu = manager.GetMenuData("AttachmentPreviewMoreActionsMenu", interaction);

        var addAsChild = (VulcanCommandBaseFullyAsync)menu.Commands["Attachment.BrainBoxAddAsChild"];
        Assert.True(await addAsChild.IsVisibleAsync());
        Assert.True(await ((VulcanCommandBaseFullyAsync)menu.Commands["Attachment.BrainBoxAttach"]).IsVisibleAsync());
        Assert.True(await addAsChild.VerifyAndExecuteAsync());

        var child = Assert.Single((await brain.GetThoughtGraphAsync(home)).Data.Children, t => t.Name == "Tomato guide");
        Assert.Equal(url, Assert.Single(await brain.GetAttachmentsForDisplayAsync(child.Id, Attachment.EntityType.Thought)).Location);
        Assert.Empty(await MetaBrainManager.RetrieveAttachmentsAsync(metaBrain, brain.Brain.UserId));
    }

    // Each save of a thought's note is part of the thought's history, with the text as saved.
    [Fact]
    public async Task NoteSaves_AreInTheThoughtsHistory_WithTheTextAsSaved()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Roses", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, "Roses need sun.", false, NoteType.MarkdownText);
        await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, "Roses need sun and water.", false, NoteType.MarkdownText);

        var history = (await brain.GetModificationLogsAsync(thought.Id, 100, true)).Item;

        Assert.Equal([(ModificationLog.ModificationType.ChangedNote, "Roses need sun and water."), (ModificationLog.ModificationType.CreatedNote, "Roses need sun.")],
            history.Where(l => l.SourceType == EntityType.Attachment).Select(l => (l.ModType, l.NewValue)));
    }

    // A folder pasted or dropped to be copied in, grouped as AttachPathsToNewThoughtAsync groups
    // it for PasteOnCommandBaseFullyAsync: the folder is walked, so its files and sub-folders come
    // after it, each placed under the folder's name.
    [Fact]
    public async Task DroppedFolder_ToBeCopiedIn_IsWalkedIntoItsFilesAndSubFolders()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var folder = Directory.CreateTempSubdirectory().CreateSubdirectory("Seeds").FullName;
        File.WriteAllText(Path.Combine(folder, "tomatoes.txt"), "Sow in March.");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Herbs")).FullName, "basil.txt"), "Sow in May.");

        var group = await AttachmentCreationOperationGroup.Create(Guid.NewGuid(), [folder],
            BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.InternalAndLeaveSource, folder), AttachmentConflictResolution.AskUser,
            services.GetRequiredService<NotificationManager>(), () => new NewThoughtAttachmentDestination(Guid.Empty), UrlUpdateType.FaviconOnly);

        Assert.True(group.CanContinue);
        Assert.Equal([("Seeds", BasicAttachmentType.Directory, false), ("Seeds/tomatoes.txt", BasicAttachmentType.File, true),
            ("Seeds/Herbs", BasicAttachmentType.Directory, true), ("Seeds/Herbs/basil.txt", BasicAttachmentType.File, true)],
            group.Operations.Select(o => (o.AttachmentLocation, o.BasicAttachmentType, o.IsSubOperation)));
        Assert.Equal(Path.Combine(folder, "Herbs", "basil.txt"), group.Operations.Last().SourcePath);
    }

    // A file kept in the brain whose stored copy is gone cannot be moved out (Move File Out of
    // Brain): the move reports the failure instead of success with a path where nothing is.
    [Fact]
    public async Task MovingAFileOutOfTheBrain_WhoseStoredCopyIsGone_ReportsTheFailure()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var (brain, attachment) = await AttachFileWithoutItsStoredCopyAsync(services);
        using var _ = brain;
        var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, attachment.Name);

        var response = await brain.MoveAttachmentOutOfBrainAsync(attachment, destination, InOutBrainOperation.Move);

        Assert.True(response.HasErrors());
        Assert.False(File.Exists(destination));
    }

    // The same for several attachments moved out to one folder at once.
    [Fact]
    public async Task MovingFilesOutOfTheBrain_WhoseStoredCopyIsGone_ReportsTheFailure()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var (brain, attachment) = await AttachFileWithoutItsStoredCopyAsync(services);
        using var _ = brain;
        var destination = Directory.CreateTempSubdirectory().FullName;

        var response = await brain.MoveAttachmentsOutOfBrainAsync([attachment], destination, InOutBrainOperation.Move, _ => { });

        Assert.True(response.HasErrors());
        Assert.Empty(Directory.EnumerateFileSystemEntries(destination));
    }

    // A file of a folder brought in with Import Folders and then copied into the brain, whose
    // stored copy is then removed.
    private static async Task<(DesktopBrainContext, Attachment)> AttachFileWithoutItsStoredCopyAsync(IServiceProvider services)
    {
        var root = Directory.CreateTempSubdirectory().CreateSubdirectory("Garden").FullName;
        var file = Path.Combine(root, "care.txt");
        File.WriteAllText(file, "Water in the morning.");
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brainId = await services.GetRequiredService<BrainProvider>().TryImportBrainAsync(new FolderConverter(null, true), clientLogic.ClientId,
            Account.LOCAL_USER_ID, Guid.NewGuid(), null, root, _ => { }, (_, _) => { });
        var brain = services.GetRequiredService<DesktopBrainContext>();
        await brain.InitAsync(clientLogic.ClientId, (await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false)).Single(b => b.Id == brainId));
        var link = (await brain.GetAttachmentsByLocationAsync(AttachmentType.ExternalFile, file)).Item.Single();
        Assert.True((await brain.MoveAttachmentIntoBrainAsync(link, InOutBrainOperation.Copy)).IsSuccess());
        var attachment = (await brain.GetAttachmentAsync(link.Id))!;
        File.Delete(brain.GetAttachmentLocalPath(attachment)!);
        return (brain, attachment);
    }

    // A thought made by Import Folders links to its folder outside the brain; once that folder is
    // removed, opening the thought's folder (Open Thought Folder, Show in Folder) makes no folder
    // in its place.
    [Fact]
    public async Task OpeningAThoughtsFolder_DoesNotRemakeItsRemovedLinkedFolder()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var root = Directory.CreateTempSubdirectory().CreateSubdirectory("Invoices").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "2024")).FullName;
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brainId = await services.GetRequiredService<BrainProvider>().TryImportBrainAsync(new FolderConverter(null, false), clientLogic.ClientId,
            Account.LOCAL_USER_ID, Guid.NewGuid(), null, root, _ => { }, (_, _) => { });
        using var brain = services.GetRequiredService<BrainContext>();
        await brain.InitAsync(clientLogic.ClientId, (await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false)).Single(b => b.Id == brainId));
        var link = (await brain.GetAttachmentsByLocationAsync(AttachmentType.ExternalDirectory, folder)).Item.Single();
        Directory.Delete(folder);

        await brain.CreateSourceFolderSubDirectoriesIfNotExistsAsync(link.SourceId);

        Assert.False(Directory.Exists(folder));
    }
}
