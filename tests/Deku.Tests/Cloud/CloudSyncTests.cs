using System.Net;
using System.Reflection;
using Bunit;
using Deku.Controls;
using Deku.Services;
using Deku.Services.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
using WelreLio.Cloud.Core.Model;
using WelreLio.CloudServer;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using Xunit;

namespace Deku.Tests.Cloud;

public class CloudSyncTests
{
    private const string Password = "correct horse";

    // The sync job: a brain made on one device goes up through the app's own sync, shows on a second
    // device of the same account as a cloud brain, and comes down to it with its thoughts.
    [Fact]
    public async Task NewBrain_UploadsFromOneDevice_AndDownloadsToTheOther()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var device1 = await StartDeviceAsync(server, createAccount: true);
        await using var device2 = await StartDeviceAsync(server, createAccount: false);
        var brain = await CreateBrainAsync(device1, "Garden", "Tomatoes");

        await SyncAsync(device1, brain);
        var cloudBrain = Assert.Single(await GetBrainsAsync(device2), b => b.Id == brain.Id);
        Assert.Equal(BrainStatus.Remote, cloudBrain.BrainStatus);
        await SyncAsync(device2, cloudBrain);

        Assert.Contains("Tomatoes", await GetThoughtNamesAsync(device2, brain.Id));
        Assert.Equal(BrainStatus.Synced, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id).BrainStatus);
    }

    // The merge the later syncs rest on: a thought added on one device (with a note) and a thought
    // deleted on the other reach both; where both devices renamed one thought, the later rename
    // wins on both.
    [Fact]
    public async Task ChangesOnEitherDevice_ReachTheOther_AndTheLaterOfTwoRenamesWins()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var device1 = await StartDeviceAsync(server, createAccount: true);
        await using var device2 = await StartDeviceAsync(server, createAccount: false);
        var brain = await CreateBrainAsync(device1, "Garden", "Tomatoes", "Beans", "Peas");
        await SyncAsync(device1, brain);
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id));

        await EditAsync(device2, brain.Id, async context =>
        {
            var carrots = (await context.CreateThoughtAsync(context.Brain.HomeThoughtId, LinkRelation.Child, "Carrots", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
            Assert.True((await context.SaveNotesAsync(carrots.Id, Attachment.EntityType.Thought, "Sow in rows.", false, NoteType.MarkdownText)).IsSuccess());
            await context.SetThoughtNameAsync("Early peas", await FindThoughtAsync(context, "Peas"));
        });
        await EditAsync(device1, brain.Id, async context =>
        {
            Assert.True((await context.DeleteThoughtAsync(await FindThoughtAsync(context, "Beans"))).IsSuccess());
            await Task.Delay(20);
            await context.SetThoughtNameAsync("Sugar peas", await FindThoughtAsync(context, "Peas"));
        });
        // The later rename goes up first, so the earlier one arriving last must not win.
        await SyncAsync(device1, (await GetBrainsAsync(device1)).Single(b => b.Id == brain.Id));
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id));
        await SyncAsync(device1, (await GetBrainsAsync(device1)).Single(b => b.Id == brain.Id));

        foreach (var device in new[] { device1, device2 })
        {
            using (var context = await OpenAsync(device, brain.Id))
                Assert.Contains("Sow in rows.", (await context.GetMarkdownForNotesAsync(await FindThoughtAsync(context, "Carrots"), Attachment.EntityType.Thought)).markdown);
            var names = await GetThoughtNamesAsync(device, brain.Id);
            Assert.Contains("Carrots", names);
            Assert.DoesNotContain("Beans", names);
            Assert.Contains("Sugar peas", names);
            Assert.DoesNotContain("Early peas", names);
        }
    }

    // The cloud's merge of what a device sends after the other device's newer changes (as a device
    // sending its whole brain again right after its upload did): its older note and its older
    // change to a thought the other device deleted lose; the newer note (its file too) and the
    // deletion reach both devices.
    [Fact]
    public async Task OlderChangesSentAfterTheOtherDevices_KeepItsNewerNoteAndDeletion()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var device1 = await StartDeviceAsync(server, createAccount: true);
        await using var device2 = await StartDeviceAsync(server, createAccount: false);
        var brain = await CreateBrainAsync(device1, "Orchard", "Apple trees", "Pear trees");
        await EditAsync(device1, brain.Id, async context =>
            Assert.True((await context.SaveNotesAsync(context.Brain.HomeThoughtId, Attachment.EntityType.Thought, "Plant in March.", false, NoteType.MarkdownText)).IsSuccess()));
        await SyncAsync(device1, brain);
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id));

        var pears = Guid.Empty;
        await EditAsync(device1, brain.Id, async context =>
        {
            Assert.True((await context.SaveNotesAsync(context.Brain.HomeThoughtId, Attachment.EntityType.Thought, "Plant in April.", false, NoteType.MarkdownText)).IsSuccess());
            await context.SetThoughtNameAsync("Pears", pears = await FindThoughtAsync(context, "Pear trees"));
        });
        await Task.Delay(20);
        await EditAsync(device2, brain.Id, async context =>
        {
            Assert.True((await context.SaveNotesAsync(context.Brain.HomeThoughtId, Attachment.EntityType.Thought, "Plant in March. Water weekly in July.", false, NoteType.MarkdownText)).IsSuccess());
            Assert.True((await context.DeleteThoughtAsync(await FindThoughtAsync(context, "Pear trees"))).IsSuccess());
        });
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id));
        await SyncAsync(device1, (await GetBrainsAsync(device1)).Single(b => b.Id == brain.Id));
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id));

        foreach (var device in new[] { device1, device2 })
        {
            using (var context = await OpenAsync(device, brain.Id))
            {
                Assert.Equal("Plant in March. Water weekly in July.", (await context.GetMarkdownForNotesAsync(context.Brain.HomeThoughtId, Attachment.EntityType.Thought)).markdown.Trim());
                Assert.False((await context.GetThoughtGraphAsync(pears)).IsSuccess());
            }
            Assert.Equal(["Apple trees"], await GetThoughtNamesAsync(device, brain.Id));
        }
    }

    // Sharing: the owner invites a second account's address as the access settings do; that account
    // then lists the brain as a cloud brain it reads, and a web link to a thought opens the thought
    // once the brain is unlisted (not before: a private brain's page stays closed).
    [Fact]
    public async Task SharedBrain_ShowsInTheOtherAccountsList_AndItsThoughtLinkOpensOnceUnlisted()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var owner = await StartDeviceAsync(server, createAccount: true);
        await using var reader = await StartDeviceAsync(server, createAccount: true, user: "bob");
        var brain = await CreateBrainAsync(owner, "Garden", "Tomatoes");
        await SyncAsync(owner, brain);
        var ownerId = owner.GetRequiredService<IClientLogic>().Accounts.Single(a => a.IsAuthenticated).UserId;
        var brainProvider = owner.GetRequiredService<BrainProvider>();

        var accessors = await brainProvider.GetBrainAccessorsAsync(brain.Id, ownerId, true);
        accessors.Add(BrainAccessor.ForInvitation(brain.Id, "bob@example.com"));
        Assert.True((await brainProvider.UpdateBrainAccessAsync(brain.Id, ownerId, BrainVisibility.Private, accessors)).IsSuccess());

        var shared = Assert.Single(await GetBrainsAsync(reader), b => b.Id == brain.Id);
        Assert.Equal(AccessType.Reader, shared.AccessContext.AccessType);
        Assert.Contains(await brainProvider.GetBrainAccessorsAsync(brain.Id, ownerId, true), a => a.EmailAddress == "bob@example.com" && !a.IsPending);

        using var context = await OpenAsync(owner, brain.Id);
        var link = (await brainProvider.GetShortWebLinkAsync(ownerId, brain.Id, await FindThoughtAsync(context, "Tomatoes"), ShortUrlEntityType.Thought)).Item;
        // The server here has a free port, which the front end address it gives out cannot name.
        using var web = new HttpClient { BaseAddress = new Uri(server.Urls.Single()) };
        link = new Uri(link).PathAndQuery;
        Assert.Equal(HttpStatusCode.Forbidden, (await web.GetAsync(link)).StatusCode);
        Assert.True((await brainProvider.UpdateBrainAccessAsync(brain.Id, ownerId, BrainVisibility.Unlisted, accessors)).IsSuccess());
        Assert.Contains("<h1>Tomatoes</h1>", await web.GetStringAsync(link));
    }

    // An attachment asked for that the cloud brain does not hold (one deleted meanwhile) is
    // answered as not found.
    [Fact]
    public async Task AttachmentTheCloudBrainDoesNotHold_IsAnsweredNotFound()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var device = await StartDeviceAsync(server, createAccount: true);
        var brain = await CreateBrainAsync(device, "Garden", "Tomatoes");
        await SyncAsync(device, brain);

        var connector = await device.GetRequiredService<IClientLogic>().GetServerLogicConnectorAsync(brain.UserId);
        await using var reply = await connector.GetAttachmentFileAsync(brain.Id, Guid.NewGuid());
        Assert.Equal(ResponseStatus.NotFound, reply.Status);
    }

    // A thought's photo icon that a light sync left on the server, downloaded by the full attachment
    // sync (as turning light sync off does) while the connection drops: it is reported failed, not
    // as downloaded.
    [Fact]
    public async Task FullAttachmentSync_WhoseDownloadLosesTheConnection_ReportsTheFileFailed()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var device1 = await StartDeviceAsync(server, createAccount: true);
        await using var device2 = await StartDeviceAsync(server, createAccount: false);
        var brain = await CreateBrainAsync(device1, "Garden", "Tomatoes");
        await EditAsync(device1, brain.Id, context => context.SetThoughtIconAsync(context.Brain.HomeThoughtId, new MemoryStream(new byte[16 << 20])));
        await SyncAsync(device1, brain);
        await SyncAsync(device2, (await GetBrainsAsync(device2)).Single(b => b.Id == brain.Id), isLightSync: true);
        using var context = await OpenAsync(device2, brain.Id);
        var icon = (await context.GetTopLevelAttachmentsAsync(brain.HomeThoughtId, Attachment.EntityType.Thought, true)).Item!.Single(a => a.Type == AttachmentType.Icon);
        var helper = await device2.GetRequiredService<LightSyncedBrainAttachmentHelper.Factory>().CreateAsync(brain.UserId, null);

        // The server goes away, its connections cut, as the download starts.
        device2.GetRequiredService<LocalAttachmentStateEventBus>().OnAttachmentDownloadProgress += _ =>
            server.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().StopAsync(new CancellationToken(true));
        var failed = await helper.PerformFullAttachmentsSyncAsync(context, false, null, null);

        Assert.Equal(LightSyncedBrainAttachmentHelper.DownloadFailedReason.UnexpectedError, Assert.Single(failed, f => f.Key == icon.Id).Value);
    }

    // Stands in for the sync: the status check before a sync waits for the test, and the handlers of
    // a sync's end are kept.
    public class Orchestrator : DispatchProxy
    {
        public TaskCompletionSource<ClientPreSyncStatus> PreSyncStatus = new();
        public EventHandler<SyncJobStartingOrEndingEventArgs>? SyncEnded;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var handler = args?.FirstOrDefault() as EventHandler<SyncJobStartingOrEndingEventArgs>;
            switch (method!.Name)
            {
                case "add_SyncEnded": SyncEnded += handler; break;
                case "remove_SyncEnded": SyncEnded -= handler; break;
                case "GetClientPreSyncStatusAsync": return PreSyncStatus.Task;
            }
            return method.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }
    }

    // The sync menu closed while it still checks a synced brain's status: its widget, gone, no longer
    // hears the end of the brain's syncs once the check is answered, so no sync reloads it.
    [Fact]
    public async Task SyncMenuClosedWhileItChecksTheStatus_ItsWidgetNoLongerHearsSyncsEnd()
    {
        var orchestrator = DispatchProxy.Create<IClientSyncOrchestrator, Orchestrator>();
        var sync = (Orchestrator)(object)orchestrator;
        await using var context = await TestEnvironment.CreateAppContextAsync(services => services.AddSingleton(orchestrator));
        var created = (await context.Services.GetRequiredService<IClientLogic>().CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;
        var brain = (await context.Services.GetRequiredService<BrainProvider>().TryGetBrainsAsync(Account.LOCAL_USER_ID, false)).Single(b => b.Id == created.Id);
        brain.BrainStatus = BrainStatus.Synced;

        context.Render<BrainSyncStatusWidget>(p => p.Add(x => x.Brain, brain));
        await context.DisposeComponentsAsync();
        sync.PreSyncStatus.SetResult(new ClientPreSyncStatus { CanSync = true });
        await context.Renderer.Dispatcher.InvokeAsync(() => { });

        Assert.DoesNotContain(sync.SyncEnded?.GetInvocationList() ?? [], h => h.Target is BrainSyncStatusWidget);
    }

    private static async Task<ExtendedBrainInfo> CreateBrainAsync(ServiceProvider device, string name, params string[] thoughtNames)
    {
        var clientLogic = device.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.CreateBrainAsync(clientLogic.Accounts.Single(a => a.IsAuthenticated).UserId, name))!;
        await EditAsync(device, brain.Id, async context =>
        {
            foreach (var thoughtName in thoughtNames)
                await context.CreateThoughtAsync(context.Brain.HomeThoughtId, LinkRelation.Child, thoughtName, ThoughtKind.Normal, null, false, false, false);
        });
        return (await GetBrainsAsync(device)).Single(b => b.Id == brain.Id);
    }

    private static async Task EditAsync(ServiceProvider device, Guid brainId, Func<BrainContext, Task> edit)
    {
        using var context = await OpenAsync(device, brainId);
        await edit(context);
    }

    private static async Task<BrainContext> OpenAsync(ServiceProvider device, Guid brainId)
    {
        var clientLogic = (ClientLogic)device.GetRequiredService<IClientLogic>();
        var context = device.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, (await GetBrainsAsync(device)).Single(b => b.Id == brainId));
        return context;
    }

    private static async Task<Guid> FindThoughtAsync(BrainContext context, string name) =>
        (await context.GetThoughtGraphAsync(context.Brain.HomeThoughtId)).Data.Children.Single(t => t.Name == name).Id;

    private static async Task<List<string>> GetThoughtNamesAsync(ServiceProvider device, Guid brainId)
    {
        using var context = await OpenAsync(device, brainId);
        return (await context.GetThoughtGraphAsync(context.Brain.HomeThoughtId)).Data.Children.Select(t => t.Name).ToList();
    }

    /// <summary>The device's brains, its cloud brains with them, as the brains list reads them.</summary>
    private static async Task<List<ExtendedBrainInfo>> GetBrainsAsync(ServiceProvider device)
    {
        var brainProvider = device.GetRequiredService<BrainProvider>();
        var userId = device.GetRequiredService<IClientLogic>().Accounts.Single(a => a.IsAuthenticated).UserId;
        await brainProvider.PopulateCacheWithRemoteBrainsAsync(userId);
        return await brainProvider.TryGetBrainsAsync(userId, filterRemoteBrains: false);
    }

    /// <summary>
    /// Syncs as the sync button does (a light sync where asked) and waits for the job to end; a failed job fails the test with its alert, and so does a
    /// job whose working folder (named after its id, on the server too) is not one of the working directory's own.
    /// </summary>
    private static async Task SyncAsync(ServiceProvider device, ExtendedBrainInfo brain, bool isLightSync = false)
    {
        var orchestrator = device.GetRequiredService<IClientSyncOrchestrator>();
        var ended = new TaskCompletionSource<ClientSyncJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        var alerts = new List<string>();
        EventHandler<SyncJobStartingOrEndingEventArgs> onEnded = (_, e) => ended.TrySetResult(e.ClientSyncJob);
        EventHandler<SyncAlertRequestedEventArgs> onAlert = (_, e) =>
        {
            alerts.Add(e.Title + ": " + e.Message);
            e.ResultSource.TrySetResult(e.Actions.LastOrDefault() ?? "");
        };
        orchestrator.SyncEnded += onEnded;
        orchestrator.SyncAlertRequested += onAlert;
        try
        {
            await orchestrator.RequestSyncAsync(brain, isAutoSync: false, isLightSync);
            var job = await ended.Task.WaitAsync(TimeSpan.FromMinutes(2));
            Assert.True(job.Status == ClientSyncJobStatus.Finished, $"Sync ended {job.Status}: {string.Join("; ", alerts)}");
            Assert.Equal(device.GetRequiredService<CoreConfiguration>().WorkingDirectory,
                Path.GetDirectoryName(device.GetRequiredService<CoreFilePathResolver>().GetSyncDir(job.Id)));
        }
        finally
        {
            orchestrator.SyncEnded -= onEnded;
            orchestrator.SyncAlertRequested -= onAlert;
        }
    }

    /// <summary>
    /// A device: the app's shared services as MauiProgram registers them (with the sync), readied as
    /// DekuStartup readies them, pointed at the server as the user points it, and signed in to the
    /// one account.
    /// </summary>
    private static async Task<ServiceProvider> StartDeviceAsync(WebApplication server, bool createAccount, string user = "ann")
    {
        var device = await TestEnvironment.StartClientAsync();
        await TestEnvironment.UseServerAsync(device, server);
        var clientLogic = device.GetRequiredService<IClientLogic>();
        var userManager = device.GetRequiredService<DekuUserManager>();
        if (createAccount)
            Assert.True((await userManager.CreateAccountAsync("Deku", IPAddress.Loopback, null!, user + "@example.com", Password, user, "Lee", user,
                false, false, null, null, null)).IsSuccess());
        var login = await userManager.AuthenticateAsync(UserSession.NewVulcanSession("127.0.0.1", Guid.NewGuid()), user, Password, "",
            IPAddress.Loopback, AuthenticationSourceType.AppBrowser);
        Assert.True(login.IsSuccess(), string.Join(", ", login.Errors));
        await clientLogic.RefreshClientBrainsAsync();
        await device.GetRequiredService<IClientSyncOrchestrator>().InitializeAsync(() => userManager.AllowSync, _ => { }, _ => { });
        return device;
    }
}
