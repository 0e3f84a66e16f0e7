using System.Net;
using System.Reflection;
using Bunit;
using Deku.Controls;
using Deku.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Dialogs.Settings;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.CloudServer;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using Xunit;

namespace Deku.Tests.Shell;

/// <summary>
/// The brains list and the app's shell, as a new user meets them: creating a brain from the new
/// brain dialog, the account's settings kept in the meta brain, and the account jobs against the
/// cloud server stand-in.
/// </summary>
public class ShellJobTests
{
    private const string Password = "Garden-2026!";

    // New brain dialog: Create stays disabled for a blank name; a name creates the brain.
    [Fact]
    public async Task NewBrainDialog_KeepsCreateDisabledForABlankName_AndCreatesANamedBrain()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        await ReadyAsync(context.Services, server);
        var clientInfo = await SignInAsync(context.Services);
        var dialog = context.Render<NewBrainDialog>();
        await dialog.InvokeAsync(dialog.Instance.Show);

        var clientLogic = context.Services.GetRequiredService<IClientLogic>();
        dialog.Find("input").Input("   ");
        var create = dialog.FindAll("button").Single(b => b.TextContent.Contains("Create"));
        Assert.Contains("disabled", create.ClassList);
        create.Click();
        Assert.Empty(clientLogic.ClientBrains);

        dialog.Find("input").Input("Garden Plans");
        dialog.FindAll("button").Single(b => b.TextContent.Contains("Create")).Click();

        // The dialog hides before the brain is made, so no render tells of it: the list is polled.
        // The brain is listed before it is named, so the poll waits for its name.
        var provider = context.Services.GetRequiredService<BrainProvider>();
        await TestEnvironment.WaitForAsync(async () => (await provider.TryGetBrainsAsync(clientInfo.UserId, false)).Any(b => b.Name == "Garden Plans"));
        Assert.Single(clientLogic.ClientBrains);
    }

    // User settings: a signed-in user's toolbar configuration is read from the meta brain, through
    // the brain context cache.
    [Fact]
    public async Task SignedInUser_ReadsSettingsFromTheMetaBrain()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var clientInfo = await SignInAsync(app);

        var read = clientInfo.GetToolbarConfigAsync();

        Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.NotNull(await read);
    }

    // Delete a cloud brain: the brain's menu offers "Delete Brain from Server" for a brain the
    // server holds (remote or synced) that the user administers, not for one only on this device.
    [Fact]
    public async Task DeleteFromServer_IsOfferedForABrainOnTheServerOnly()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        await ReadyAsync(context.Services, server);
        var app = context.Services;
        var clientInfo = await SignInAsync(app);
        var brainProvider = app.GetRequiredService<BrainProvider>();
        var brainId = await brainProvider.CreateBrainAsync("Recipes", clientInfo.UserId);
        var brain = (await brainProvider.TryGetBrainAsync(clientInfo.UserId, brainId))!;
        var interactionManager = app.GetRequiredService<VulcanInteractionManager>();
        interactionManager.Initialize(null, null, brain);
        var command = new DeleteRemoteBrainCommand(interactionManager);

        var offeredWhileLocal = command.CanExecute();
        brain.BrainStatus = BrainStatus.Synced;

        Assert.False(offeredWhileLocal);
        Assert.True(command.CanExecute());
    }

    // Sign out: the account is signed out and the client shows nobody signed in.
    [Fact]
    public async Task SignOut_LeavesNobodySignedIn()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var clientInfo = await SignInAsync(app);
        var userId = clientInfo.UserId;

        await clientInfo.LogoutAsync();

        Assert.Null(clientInfo.Account);
        Assert.False(clientInfo.IsLoggedIn);
        Assert.DoesNotContain(app.GetRequiredService<IClientLogic>().Accounts, a => a.UserId == userId && a.IsAuthenticated);
    }

    // Delete account: the app's user manager deletes the account on the server, after which the
    // same name and password are refused.
    [Fact]
    public async Task DeleteAccount_RemovesTheAccountOnTheServer()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var clientInfo = await SignInAsync(app);
        var userManager = app.GetRequiredService<DekuUserManager>();

        var deleted = await userManager.DeleteAccountAsync(clientInfo.UserId);
        var again = await app.GetRequiredService<ICoreAppActions>().LoginAsync("mara", Password, "127.0.0.1", IPAddress.Loopback, clientInfo.ClientId);

        Assert.True(deleted.IsSuccess(), string.Join(", ", deleted.Errors));
        Assert.False(again.Success);
    }

    // The create-account page asks, for nobody signed in yet, the server chosen on the login page.
    [Fact]
    public async Task ServerCheckForNobodySignedIn_AsksTheServerChosenOnTheLoginPage()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var app = await StartAppAsync(server);
        var clientLogic = app.GetRequiredService<IClientLogic>();
        var checker = app.GetRequiredService<ServerAvailabilityChecker>();
        var standIn = (await clientLogic.GetEndpointsAsync()).Single(e => e.Value == server.Urls.Single());
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var nobodyListens = await clientLogic.CreateEndpointAsync("Gone", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();

        checker.SetActiveEndpointId(nobodyListens!.Id);
        var chosenGone = await clientLogic.IsServerAvailableAsync(Guid.Empty);
        checker.SetActiveEndpointId(standIn.Id);

        Assert.False(chosenGone);
        Assert.True(await clientLogic.IsServerAvailableAsync(Guid.Empty));
        Assert.True(await clientLogic.IsServerAvailableAsync(Account.LOCAL_USER_ID));
    }

    // Light and dark: the content theme page lists the note themes; picking the dark one from the
    // brains list (no brain open) makes it the brain's note style, which the page then marks.
    [Fact]
    public async Task ContentThemePage_PickingTheDarkThemeMakesItTheBrainsNoteStyle()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        await ReadyAsync(context.Services, server);
        var clientInfo = await SignInAsync(context.Services);
        var brainProvider = context.Services.GetRequiredService<BrainProvider>();
        var brainId = await brainProvider.CreateBrainAsync("Orchard", clientInfo.UserId);
        var brain = (await brainProvider.TryGetBrainAsync(clientInfo.UserId, brainId))!;
        IRenderedComponent<BrainThemeContentSettingsWidget> RenderPage() =>
            context.Render<BrainThemeContentSettingsWidget>(p => p.AddCascadingValue(brain));
        static AngleSharp.Dom.IElement Row(IRenderedComponent<BrainThemeContentSettingsWidget> page, string name) =>
            page.FindAll("div.cursor-pointer").Single(row => row.TextContent.Trim() == name);

        var page = RenderPage();
        page.WaitForAssertion(() => Assert.NotEmpty(Row(page, "Modern").QuerySelectorAll(".fa-check")), TimeSpan.FromSeconds(10));
        Row(page, "Custom").Click();

        var reopened = RenderPage();
        reopened.WaitForAssertion(() => Assert.NotEmpty(Row(reopened, "Custom").QuerySelectorAll(".fa-check")), TimeSpan.FromSeconds(10));
        Assert.Empty(Row(reopened, "Modern").QuerySelectorAll(".fa-check"));
    }

    // Accepting the licence stores its flag twice at once (the dialog and the startup checks): the
    // second first write of the setting waits for the first instead of inserting it again.
    [Fact]
    public async Task SettingWrittenTwiceAtOnce_IsStoredWithoutError()
    {
        var services = new ServiceCollection();
        await RegisterAppServicesAsync(services);
        await using var app = services.BuildServiceProvider();
        await app.GetRequiredService<IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        var settings = app.GetRequiredService<CoreSettings>();

        settings.DidAcceptEula = true;
        settings.DidAcceptEula = true;
        settings.HasAcknowledgedPreAlphaWarning = true;
        settings.HasAcknowledgedPreAlphaWarning = true;

        await settings.FlushAsync();
        Assert.True(new CoreSettings(app.GetRequiredService<IClientDataConnectionManager>()).DidAcceptEula);
    }

    // Signing in again on the login page (after signing out of a brain) leads on once: the sign-in's
    // account change is not taken for one made elsewhere.
    [Fact]
    public async Task SignInOnTheLoginPage_NavigatesOnce()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        // As MauiProgram: the platform's services; as DekuStartup: the commands.
        new global::Deku.Platforms.Android.NativeHandlers().Initialize(context.Services);
        await ReadyAsync(context.Services, server);
        context.Services.GetRequiredService<VulcanCommandManager>().Initialize(typeof(DekuUserManager).Assembly);
        var clientInfo = await SignInAsync(context.Services);
        await clientInfo.LogoutAsync();
        var navigations = new List<string>();
        var page = context.Render<LoginPage>(p => p.Add(x => x.OnNavigateToBrain, args => navigations.Add(args.Route)));

        page.Find("input[placeholder='Enter your username']").Input("mara");
        page.Find("input[placeholder='Enter your password']").Input(Password);
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Log In").Click();

        page.WaitForAssertion(() => Assert.NotEmpty(navigations), TimeSpan.FromSeconds(10));
        await Task.Delay(500);
        Assert.Single(navigations);
    }

    // Import from the brains list (no brain open): the import commands' dialog opens there, with
    // its file upload and no export (export acts on a brain).
    [Fact]
    public async Task ImportOnTheBrainsList_OpensTheImportDialogWithoutABrain()
    {
        await using var server = await TestEnvironment.StartServerAsync();
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        // As MauiProgram: the platform's services and the app rating service (the review dialog's).
        new global::Deku.Platforms.Android.NativeHandlers().Initialize(context.Services);
        context.Services.AddSingleton(sp => new AppRatingService(sp.GetRequiredService<CoreConfiguration>()));
        await ReadyAsync(context.Services, server);
        await SignInAsync(context.Services);
        var dialogs = context.Render<GeneralBrainDialogs>();

        await dialogs.InvokeAsync(() => dialogs.Instance.ShowImportExportDialog(ImportType.Opml, ExportType.BrainArchive, false));

        dialogs.WaitForAssertion(() => Assert.Contains("Select files to upload", dialogs.Markup), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(dialogs.FindAll("button"), b => b.TextContent.Trim() == "Export Brain");
    }

    // Notes settings: a custom date format left half-typed (an open quote) shows "Invalid format"
    // and is not stored; the last valid format stays the setting.
    [Fact]
    public async Task CustomDateFormat_TypedInvalid_ShowsInvalidAndKeepsTheLastValidFormat()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        await context.Services.GetRequiredService<IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        var settings = context.Services.GetRequiredService<VulcanClientInfo>().UserSettings;
        var widget = context.Render<UserNotesSettingsWidget>();
        AngleSharp.Dom.IElement Format() => widget.Find("input.text-input[spellcheck=false]");

        Format().Input("yyyy-MM-dd");
        Format().Input("yyyy-MM-dd 'at");

        widget.WaitForAssertion(() => Assert.Contains("Invalid format", widget.Markup));
        Assert.Equal("yyyy-MM-dd", settings.CustomDateTimeFormat);
    }

    // Animation settings: importing a file that holds no settings shows why, in the widget.
    [Fact]
    public async Task BackimatorImport_OfAFileWithoutSettings_ShowsTheError()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        await RegisterAppServicesAsync(context.Services);
        var page = DispatchProxy.Create<IInteractionContext, BrainSettingsPage>();
        ((BrainSettingsPage)(object)page).Settings.Backimator = true;
        var widget = context.Render<BrainBackimatorSettingsWidget>(p => p.AddCascadingValue(page));
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "null");

        var import = widget.InvokeAsync(() => widget.FindComponent<AttachmentUploadDialog>().Instance.OnUploadsCompletedAsync!([file], false));

        widget.WaitForAssertion(() => Assert.Contains("The file does not contain valid animation settings.", widget.Markup));
        await import;
    }

    // Stands in for the page around the settings dialog: answers its brain settings only.
    public class BrainSettingsPage : DispatchProxy
    {
        public BrainSettings Settings = BrainSettings.Build([], Guid.NewGuid());

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == "get_BrainSettings" ? Settings : null;
    }

    /// <summary>Creates an account on the stand-in and signs in as LoginControl does.</summary>
    private static async Task<VulcanClientInfo> SignInAsync(IServiceProvider app)
    {
        var created = await app.GetRequiredService<DekuUserManager>().CreateAccountAsync("Deku", IPAddress.Loopback, null!,
            "mara@example.com", Password, "Mara", "Quill", "mara", false, false, null, null, null);
        Assert.True(created.IsSuccess(), string.Join(", ", created.Errors));
        var clientInfo = app.GetRequiredService<VulcanClientInfo>();
        var actions = app.GetRequiredService<ICoreAppActions>();
        var login = await actions.LoginAsync("mara", Password, "127.0.0.1", IPAddress.Loopback, clientInfo.ClientId);
        Assert.True(login.Success);
        actions.CompleteLogin(login.LoginResponse, clientInfo.ClientId);
        return clientInfo;
    }

    /// <summary>
    /// The app's shared services as MauiProgram registers them, readied as DekuStartup readies
    /// them, with the server added and chosen as the user does on the login page.
    /// </summary>
    private static async Task<ServiceProvider> StartAppAsync(WebApplication server)
    {
        var services = new ServiceCollection();
        await RegisterAppServicesAsync(services);
        var app = services.BuildServiceProvider();
        await ReadyAsync(app, server);
        return app;
    }

    private static async Task RegisterAppServicesAsync(IServiceCollection services)
    {
        await Core.LocalizationTests.Initialized;
        global::Deku.DeviceStandIn.DeviceStandIn.Install();
        using var settingsFile = typeof(MauiProgram).Assembly.GetManifestResourceStream("Deku.appsettings.json")!;
        var configuration = new ConfigurationBuilder().AddJsonStream(settingsFile).Build();
        var coreConfiguration = TestEnvironment.CreateConfiguration();
        var vulcanConfiguration = VulcanConfiguration.GetConfiguration(configuration);
        services.AddSingleton(coreConfiguration);
        services.AddSingleton(vulcanConfiguration);
        services.AddSingleton(TestEnvironment.Platform);
        // MauiProgram adds it as scoped; MAUI does not check scopes, bunit does.
        services.AddSingleton<Microsoft.AspNetCore.Http.IHttpContextAccessor, HttpContextAccessor>();
        DekuServiceRegistration.RegisterAllServices(services, configuration, coreConfiguration, vulcanConfiguration, new PlatformServices
        {
            HttpClientFactoryType = typeof(StandardHttpClientFactory), ClipboardServiceType = typeof(DekuClipboardService),
            UrlOpenerType = typeof(DekuUrlOpener), DekuBridgeType = typeof(DekuBridge), NativeCoreUtilitiesType = typeof(DekuMauiUtilities),
            NativeClientUtilitiesType = typeof(DekuMauiUtilities), PlatformUtilitiesType = typeof(DekuMauiUtilities),
            WindowTabManagerAccessorType = typeof(WindowTabManagerAccessor), DekuContainerLocatorType = typeof(DekuContainerLocator),
            LocalizerHelperType = typeof(DekuLocalizerHelper), MainPageLocatorType = typeof(MainPageLocator),
        });
        // As MauiProgram: the platform's native handlers and main thread.
        services.AddSingleton<INativeHandlers>(new global::Deku.Platforms.Android.NativeHandlers());
        services.AddSingleton<global::Deku.Services.Platform.IMainThreadDispatcher, MauiMainThreadDispatcher>();
    }

    private static async Task ReadyAsync(IServiceProvider app, WebApplication server)
    {
        await app.GetRequiredService<IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        var clientLogic = app.GetRequiredService<IClientLogic>();
        await clientLogic.VerifyEndpointsAsync();
        await clientLogic.RefreshClientBrainsAsync();
        await TestEnvironment.UseServerAsync(app, server);
    }
}
