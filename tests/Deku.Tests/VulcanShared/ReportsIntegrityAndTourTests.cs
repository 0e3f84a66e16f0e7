using Bunit;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using VulcanShared.Controls.Dialogs.Settings;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Pages;
using WelreLio.Client;
using WelreLio.Client.DataIntegrity;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.GuidedExperience;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// Brain statistics and reports, the data integrity scan and its repair, the log file by e-mail,
/// offline activation's refusal and the guided tour, through the app as MauiProgram builds it
/// (ShareImportAndCleanupTests.App) or the client services the app readies.
/// </summary>
public class ReportsIntegrityAndTourTests
{
    private static async Task<Thought> CreateAsync(BrainContext brain, Guid from, string name) =>
        (await brain.CreateThoughtAsync(from, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

    [Fact]
    public async Task BrainStatisticsPage_ShowsTheBrainsThoughtLinkAndAttachmentCounts()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var home = brain.Brain!.HomeThoughtId;
        var roses = await CreateAsync(brain, home, "Roses");
        await CreateAsync(brain, roses.Id, "Climbing roses");
        await brain.ForgetThoughtsAsync([roses.Id]);
        await using var context = new BunitContext();
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()));

        var page = context.Render<CascadingValue<ExtendedBrainInfo>>(p => p
            .Add(c => c.Value, brain.Brain)
            .AddChildContent<BrainStatisticsSettingsWidget>());

        page.WaitForAssertion(() => Assert.Contains("Links:", page.Markup));
        var lines = page.FindAll("div.grid").Select(line => line.TextContent.Replace("\n", "").Replace(" ", "")).ToList();
        // The home thought, the two new ones and the brain's pin thought (linked to home); one forgotten.
        Assert.Contains("Thoughts:4", lines);
        Assert.Contains("Forgottenthoughts:1", lines);
        Assert.Contains("Links:3", lines);
        Assert.Contains("Attachments:0", lines);
        Assert.Contains("Sizeoffiles:0bytes", lines);
    }

    [Fact]
    public async Task DuplicateThoughtNamesReport_ListsEveryThoughtWhoseNameRepeats_AndNoOther()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var home = brain.Brain!.HomeThoughtId;
        var roses = await CreateAsync(brain, home, "Roses");
        var moreRoses = await CreateAsync(brain, home, "roses");
        await CreateAsync(brain, home, "Tomatoes");

        var report = await brain.GetDuplicateNameThoughtsByFilterAsync(Guid.NewGuid(), 1000, ReportSortOrder.Name, ReportThoughtAccessType.All, "");

        Assert.True(report.IsSuccess());
        Assert.Equal(new[] { roses.Id, moreRoses.Id }.Order(), report.Thoughts.Order());
    }

    // A saved report keeps its query's free text apart from its filters, every filter stripped.
    [Fact]
    public async Task SavedReport_KeepsOnlyTheFreeTextOfItsQuery_WithoutItsFilters()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var page = System.Reflection.DispatchProxy.Create<IInteractionContext, BrainViewTests.Recorder>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;

        var saved = await new global::VulcanShared.Controls.ReportControl { InteractionContext = page }.SaveReportInternalAsync("Roses", "kind:Tag roses access:Public");

        await using var stream = (await services.GetRequiredService<ICoreBlobStore>().ReadAttachmentAsync(brain.Brain!.AccessContext, saved!)).Stream;
        var report = Newtonsoft.Json.JsonConvert.DeserializeObject<SavedReport>(await new StreamReader(stream!).ReadToEndAsync())!;
        Assert.Equal("roses", report.SearchFilterTextEntry!.Trim());
        Assert.Equal("kind:Tag roses access:Public", report.ReportQuery);
    }

    [Fact]
    public async Task DataIntegrityScan_RepairsANameInPlace_AndItsActionGivesTheBrainANewHomeThought()
    {
        var services = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        var clientLogic = services.GetRequiredService<IClientLogic>();
        var brain = (await ((ClientLogic)clientLogic).CreateBrainAsync(Account.LOCAL_USER_ID, "Scan me"))!;
        await using (var connection = await services.GetRequiredService<IBrainDataConnectionManager>().OpenAsync(brain.AccessContext))
        {
            var home = (await connection.GetAllInBrainAsync<BrainSetting>()).Single(s => s.Id == BrainSetting.GetId(brain.Id, BrainSettingKey.HomeThoughtId));
            var homeThought = await connection.GetAsync<Thought>(Guid.Parse(home.Value));
            homeThought!.Name = "Toma\ttoes";
            connection.UpdateSyncable(homeThought);
            home.Value = Guid.NewGuid().ToString();
            await connection.UpdateSyncableAsync(home);
            await connection.CommitTransactionAsync();
        }
        var runner = services.GetRequiredService<DataIntegrityTaskRunner>();
        var clientId = services.GetRequiredService<VulcanClientInfo>().ClientId;

        var (issues, _) = await runner.GoAsync(clientId, brain);

        Assert.Equal(["Missing home thought", "Thought name repaired: \"Toma toes\""], issues.Select(i => i.ShortDescription).Order());
        var missingHome = issues.Single(i => i.Action != null);
        Assert.Equal("Create home thought", missingHome.Action!.Title);
        await missingHome.Action.PerformActionAsync();
        Assert.Empty((await runner.GoAsync(clientId, brain)).Item1);
        await using (var connection = await services.GetRequiredService<IBrainDataConnectionManager>().OpenAsync(brain.AccessContext))
        {
            var home = (await connection.GetAllInBrainAsync<BrainSetting>()).Single(s => s.Id == BrainSetting.GetId(brain.Id, BrainSettingKey.HomeThoughtId));
            var newHome = await connection.GetAsync<Thought>(Guid.Parse(home.Value));
            Assert.Equal((brain.Id, ThoughtKind.Normal, "Home"), (newHome!.BrainId, newHome.Kind, newHome.Name));
        }
    }

    [Fact]
    public async Task EmailLogFile_ComposesAMailToSupport_WithTheLogFileAttached()
    {
        var services = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        var mailFolder = Directory.CreateTempSubdirectory("deku-mail-").FullName;
        Environment.SetEnvironmentVariable("MAIL_FOLDER", mailFolder);
        var logFile = services.GetRequiredService<CoreConfiguration>().LogFilePath!;
        await using var scope = services.CreateAsyncScope();
        var command = new EmailLogFileCommand(scope.ServiceProvider.GetRequiredService<VulcanInteractionManager>());

        Assert.True(command.VerifyAndExecute());

        for (var i = 0; i < 100 && Directory.GetFiles(mailFolder).Length == 0; i++)
            await Task.Delay(100);
        var mail = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(mailFolder, "*.eml")));
        Assert.Contains("To: support@vendor.example", mail);
        Assert.Contains("Subject: WelreLio Log File", mail);
        Assert.Contains("name=" + Path.GetFileName(logFile), mail);
    }

    [Fact]
    public async Task OfflineActivation_RefusesWhatIsNotALicenceOfThisDevice_WithItsMessage_AndGrantsNoPro()
    {
        var services = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        var activation = services.GetRequiredService<DekuOfflineActivationService>();
        var allowPro = services.GetRequiredService<IAllowProProvider>();
        var localizer = services.GetRequiredService<ILocalizer>();

        Assert.Equal((false, "", false), activation.ActivateLicense("   "));
        var refused = activation.ActivateLicense("ABCD-1234-NOT-A-KEY");

        Assert.Equal((false, "IncorrectLicense", false), refused);
        Assert.Equal("The license key is not valid for this device.", localizer[$"Dialog.ActivateOffline.{refused.message}"]);
        Assert.False(allowPro.GetAllowPro(Guid.Empty));
        Assert.Contains("offlineActivationKey=" + activation.MachineSignature, activation.GetActivationUrl());
    }

    [Fact]
    public async Task GettingStarted_ResumesOnTheBrainsList_SkipsToTheStepItNames_AndInformativeStepsGoOnByThemselves()
    {
        var services = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        await using var scope = services.CreateAsyncScope();
        var runner = scope.ServiceProvider.GetRequiredService<GuidedModuleRunner>();
        var tracker = scope.ServiceProvider.GetRequiredService<GuidedExperienceProgressTracker>();
        // As the tutorials panel starts the tour away from the brains list: the first step is saved, then the app goes there.
        tracker.ResetModuleProgress("onboarding");
        tracker.UpdateCurrentStep("onboarding", "login-prompt");

        await runner.ResumeModuleWaitingForRouteAsync("/brain/" + Guid.NewGuid(), Guid.Empty);
        Assert.Null(runner.CurrentStep);
        await runner.ResumeModuleWaitingForRouteAsync("/brains/", Guid.Empty);
        // The sign-in prompt, or the welcome where another test of this app has signed a user in.
        Assert.NotNull(runner.CurrentStep);
        tracker.ResetModuleProgress("onboarding");

        // A step with SkipToStepId skips to it; an informative step goes on by itself once shown.
        var entered = new List<string>();
        Task Enter(GuidedExperienceContext context, string id) { entered.Add(id); return Task.CompletedTask; }
        scope.ServiceProvider.GetRequiredService<GuidedModuleRegistry>().Register("garden-tour", _ => new GuidedModule
        {
            Id = "garden-tour",
            Steps =
            [
                new GuidedStep { Id = "try-it", SkipToStepId = "sample", OnEnter = c => Enter(c, "try-it") },
                new GuidedStep { Id = "explained", OnEnter = c => Enter(c, "explained") },
                new GuidedStep { Id = "sample", AutoAdvance = true, OnEnter = c => Enter(c, "sample") },
                new GuidedStep { Id = "intro", OnEnter = c => Enter(c, "intro") },
            ],
        });
        await runner.StartModuleAsync("garden-tour", Guid.Empty);
        await runner.SkipAsync();
        Assert.Equal("intro", runner.CurrentStep!.Id);
        Assert.Equal(["try-it", "sample", "intro"], entered);

        // Skip on a step that names none ends the tour.
        await runner.SkipAsync();
        Assert.Null(runner.CurrentStep);
        Assert.True(tracker.IsModuleCompleted("garden-tour"));
    }
}
