using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs;

public class AboutDialog : ComponentBase, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(AboutDialog).FullName);
    [Inject] private IDekuBridge DekuBridge { get; set; }
    [Inject] private VulcanJS VulcanJS { get; set; }
    [Inject] private PageContainerLocator PageContainerLocator { get; set; }
    [Inject] private WelreLio.Cloud.Core.CloudConfiguration CloudConfiguration { get; set; }
    [Inject] private WelreLio.Cloud.Core.IUserManager UserManager { get; set; }
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private WelreLio.Core.IAllowProProvider AllowProProvider { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] private CoreConfiguration CoreConfiguration { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    private const string QuietButtonClasses =
        "btn-quiet px-4 py-1 backdrop-blur-lg text-black dark:text-white " +
        "bg-[#ffffffb0] hover:bg-[#ffffffeb] dark:bg-[#ffffff14] dark:hover:bg-[#ffffff2e] " +
        "border-[#00000024] hover:border-[#00000024] dark:border-[#ffffff24] dark:hover:border-[#ffffff47] " +
        "transition ease-out duration-200";

    private const string EnableButtonClasses =
        "btn-quiet px-4 py-1 text-black dark:text-white " +
        "bg-[#ffffffb0] hover:bg-[#ffffffeb] dark:bg-[#ffffff14] dark:hover:bg-[#ffffff2e] " +
        "border-[#00000024] hover:border-[#00000024] dark:border-[#ffffff24] dark:hover:border-[#ffffff47] " +
        "transition ease-out duration-200";

    private const string TextInputClasses =
        "text-input rounded px-3 py-2 text-sm w-full " +
        "bg-[#ffffffb0] dark:bg-[#ffffff14] border-[#00000024] dark:border-[#ffffff24] " +
        "text-black dark:text-white " +
        "placeholder:text-black/50 dark:placeholder:text-white/50 " +
        "focus:ring-[#66b1ffba] dark:focus:ring-[#66b1ffba] focus:border-[#66b1ffba] dark:focus:border-[#66b1ffba]";

    private const string LinkClasses = "text-xs text-link text-center about-text-glow text-black dark:text-white";

    private BaseDialog _baseDialog;
    private bool _showLicenseInformation;
    private bool _showAccountInfo;
    private DateTime _servicesExpiry;
    private WelreLio.Cloud.Core.UserCounts _userCounts;
    private WelreLio.Cloud.Core.TeamBrainLicense _teamBrainLicense;
    private ThirdPartyNoticesDialog _thirdPartyNoticesDialog;
    private bool _backimatorStarted;
    private bool _pendingBackimatorStart;
    private int _versionClickCount;
    private bool _showDevToolsSection;
    private string _devToolsError;
    private Timer _devToolsRefreshTimer;
    private string _releaseNotesVersion;

    private string _servicesExpiryLabel = "";
    private string _backimatorContainerId = $"about-backimator-{Guid.NewGuid():N}";
    private DateTime _lastVersionClick = DateTime.MinValue;

    // DevTools unlock fields
    private string _devToolsPassword = "";
    private string _supportEmail = "";

    // Computed platform properties
    private bool IsDeku => BackendPlatformInfo.IsDeku;
    private bool IsDesktop => BackendPlatformInfo.IsDekuWindows || BackendPlatformInfo.IsDekuMacOs;
    private bool IsWindows => BackendPlatformInfo.IsDekuWindows;
    private bool IsMacOs => BackendPlatformInfo.IsDekuMacOs;

#if DEBUG
    private bool IsDebugBuild => true;
#else
    private bool IsDebugBuild => false;
#endif

    private string DisplayVersion => IsDeku
        ? BackendPlatformInfo.ApplicationVersion.ToString()
        : _releaseNotesVersion ?? BackendPlatformInfo.ApplicationVersion.ToString();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ThirdPartyNoticesDialog>(0);
        builder.AddComponentReferenceCapture(1, value => _thirdPartyNoticesDialog = (ThirdPartyNoticesDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.AddMarkupContent(3,
            "<style>\n" +
            "    .about-text-glow {\n        text-shadow: 0 0 4px rgba(255, 255, 255, 0.85), 0 0 20px rgba(255, 255, 255, 0.3);\n    }\n" +
            "    .dark .about-text-glow {\n        text-shadow: 0 0 6px rgba(0, 0, 0, 1), 0 0 20px rgba(0, 0, 0, 0.3);\n    }\n" +
            "    .about-license-bg {\n        background-color: rgba(255, 255, 255, 0.5);\n    }\n" +
            "    .dark .about-license-bg {\n        background-color: rgba(0, 0, 0, 0.5);\n    }\n" +
            "</style>\n\n");

        builder.OpenComponent<BaseDialog>(4);
        builder.AddComponentParameter(5, "ShowCloseDialogButton", true);
        builder.AddComponentParameter(6, "Settings", new BaseDialog.DialogSettings
        {
            IsFullPageWidthWhenNarrow = true,
            BlurBackground = true,
            RemoveDefaultPadding = true
        });
        builder.AddComponentParameter(7, "OnCancel", (Action)OnDialogClosed);
        builder.AddComponentParameter(8, "BackgroundColorClasses", "bg-white dark:bg-black");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildDialogContent);
        builder.AddComponentReferenceCapture(241, value => _baseDialog = (BaseDialog)value);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "id", _backimatorContainerId);
        builder.AddAttribute(12, "class", "absolute inset-0 overflow-hidden pointer-events-none");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex flex-col gap-2 px-6 pt-6 pb-8 max-w-[30rem] relative");
        builder.AddAttribute(16, "style", "z-index: 1;");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "px-4 pb-10");
        builder.OpenComponent<WelreLioLogo>(19);
        builder.AddComponentParameter(20, "ShowFullLogoOnNarrowScreens", true);
        builder.AddComponentParameter(21, "ShowGlow", true);
        builder.AddComponentParameter(22, "ExtraClasses", "w-full");
        builder.CloseComponent();
        builder.CloseElement();

        BuildVersionLine(builder);

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "flex flex-row justify-center gap-4");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", LinkClasses);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReleaseNotes));
        builder.AddContent(43, Localizer["AboutPage.ReleaseNotes"]);
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n            ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", LinkClasses);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowThirdPartyNotices));
        builder.AddContent(48, "Third Party Notices");
        builder.CloseElement();
        builder.CloseElement();

        if (_showAccountInfo)
            BuildAccountInfo(builder);

        if (_showLicenseInformation)
            BuildLicenseInformation(builder);

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "flex flex-row justify-center gap-4 mt-4");
        if (!BackendPlatformInfo.HideLinksForPurchasing)
        {
            builder.OpenElement(161, "a");
            builder.AddAttribute(162, "href", "https://vendor.example/");
            builder.AddAttribute(163, "target", "_blank");
            builder.AddAttribute(164, "class", QuietButtonClasses);
            builder.AddContent(165, Localizer["AboutPage.LearnAboutWelreLio"]);
            builder.CloseElement();
        }
        builder.OpenElement(166, "a");
        builder.AddAttribute(167, "href", "https://forums.vendor.example");
        builder.AddAttribute(168, "target", "_blank");
        builder.AddAttribute(169, "class", QuietButtonClasses);
        builder.AddContent(170, Localizer["AboutPage.JoinDiscussion"]);
        builder.CloseElement();
        builder.CloseElement();

        if (!IsDeku)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "mt-4 text-center");
            builder.AddContent(173, Localizer["AboutPage.UseDesktopClient"]);
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n            ");
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "flex justify-center mt-2");
            builder.OpenElement(177, "a");
            builder.AddAttribute(178, "href", "https://vendor.example/download");
            builder.AddAttribute(179, "target", "_blank");
            builder.AddAttribute(180, "class", "btn-quiet px-6 w-40 h-8 py-2");
            builder.AddContent(181, Localizer["AboutPage.Download"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<LegalNoticeWidget>(182);
        builder.CloseComponent();

        if (IsDesktop && _showDevToolsSection)
            BuildDevToolsSection(builder);

        builder.CloseElement();
        builder.AddMarkupContent(236, "\n    ");

        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "absolute bottom-1 left-1 text-xs text-black dark:text-white opacity-20 hover:opacity-80 transition ease-out duration-150");
        builder.AddAttribute(239, "style", "z-index: 1; left: 4px; bottom: 4px;");
        builder.AddContent(240, $"Built {BackendPlatformInfo.BuildDate:yyyy-MM-dd HH:mm} UTC");
        builder.CloseElement();
    }

    private void BuildVersionLine(RenderTreeBuilder builder)
    {
        if (Deku.BetaReleaseHelper.IsBetaRelease && IsDeku)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "text-center text-[130%] about-text-glow text-black dark:text-white");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnVersionClicked));
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "text-[#f5a400]");
            builder.AddContent(28, Localizer["AboutPage.BetaLabel"]);
            builder.CloseElement();
            builder.AddContent(29, "\u00A0");
            builder.OpenElement(30, "span");
            builder.AddContent(31, DisplayVersion);
            builder.CloseElement();
            builder.AddContent(32, ". ");
            builder.AddContent(33, string.Format(Localizer["AboutPage.BetaExpiresInDays"],
                $"{Deku.BetaReleaseHelper.DaysUntilExpiration:N0}"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "text-center text-[130%] about-text-glow text-black dark:text-white " +
                                              (IsDesktop ? "cursor-pointer select-none" : ""));
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnVersionClicked));
            builder.AddContent(37, string.Format(Localizer["AboutPage.VersionLine"], DisplayVersion));
            builder.CloseElement();
        }
    }

    private void BuildAccountInfo(RenderTreeBuilder builder)
    {
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "shadowed-box about-license-bg mt-6 p-4 rounded-xl text-center cursor-pointer select-none");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAccountSettings));

        var account = ClientInfo.Account;
        if (account is not null)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "font-medium");
            builder.AddContent(54, account.FirstName);
            builder.AddContent(55, " ");
            builder.AddContent(56, account.LastName);
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                    ");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "text-sm text-vapp-text-secondary");
            builder.AddContent(60, account.EmailAddress);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "text-sm text-vapp-text-secondary");
            builder.AddContent(63, Localizer["AboutPage.NotSignedIn"]);
            builder.CloseElement();
        }

        if (_servicesExpiry > DateTime.UtcNow)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "text-sm mt-2");
            builder.AddContent(66, _servicesExpiryLabel);
            builder.AddContent(67, ": ");
            builder.AddContent(68, _servicesExpiry.ToShortDateString());
            builder.CloseElement();
        }
        else if (account is not null)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "text-sm mt-2 text-vapp-text-secondary");
            builder.AddContent(71, Localizer["AccountDialog.FreeServices"]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildLicenseInformation(RenderTreeBuilder builder)
    {
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "shadowed-box about-license-bg mt-6 p-4 rounded-xl");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "grid-cols-2 gap-2 grid");

        BuildTextRow(builder, Localizer["AboutPage.OrganizationName"], _teamBrainLicense.OrganizationName);

        if (CloudConfiguration.IsEnterpriseServer)
        {
            BuildTextRow(builder, Localizer["AboutPage.Expires"], $"{_teamBrainLicense.ExpiryDateTime:d}");
            BuildTextRow(builder, Localizer["AboutPage.SyncEndpoint"], _teamBrainLicense.ApiHostName);
            BuildTextRow(builder, Localizer["AboutPage.FrontEnd"], _teamBrainLicense.AppHostName);
        }

        if (_userCounts is null)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "col-span-2");
            builder.OpenComponent<LoadingControl>(100);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!CloudConfiguration.IsEnterpriseServer)
        {
            BuildCountRow(builder, Localizer["AboutPage.NamedReadWrite"], _userCounts.NamedReadWriteUserCount, null);
            BuildCountRow(builder, Localizer["AboutPage.ConcurrentReadWrite"], _userCounts.ConcurrentReadWriteUserCount, null);
            BuildCountRow(builder, Localizer["AboutPage.NamedReadOnly"], _userCounts.NamedReadOnlyUserCount, null);
            BuildCountRow(builder, Localizer["AboutPage.ConcurrentReadOnly"], _userCounts.ConcurrentReadOnlyUserCount, null);
        }
        else
        {
            BuildCountRow(builder, Localizer["AboutPage.NamedReadWrite"], _userCounts.NamedReadWriteUserCount,
                _teamBrainLicense.NamedReadWriteUserCount);
            BuildCountRow(builder, Localizer["AboutPage.ConcurrentReadWrite"], _userCounts.ConcurrentReadWriteUserCount,
                _teamBrainLicense.ConcurrentReadWriteUserCount);
            BuildCountRow(builder, Localizer["AboutPage.NamedReadOnly"], _userCounts.NamedReadOnlyUserCount,
                _teamBrainLicense.NamedReadOnlyUserCount);
            BuildCountRow(builder, Localizer["AboutPage.ConcurrentReadOnly"], _userCounts.ConcurrentReadOnlyUserCount,
                _teamBrainLicense.ConcurrentReadOnlyUserCount);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildTextRow(RenderTreeBuilder builder, string label, string value)
    {
        builder.OpenElement(0, "div");
        builder.AddContent(1, label);
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddContent(3, value);
        builder.CloseElement();
    }

    private static void BuildCountRow(RenderTreeBuilder builder, string label, object usedCount, object licensedCount)
    {
        builder.OpenElement(0, "div");
        builder.AddContent(1, label);
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddContent(3, $"{usedCount:N0}");
        if (licensedCount != null)
        {
            builder.AddContent(4, " of ");
            builder.AddContent(5, $"{licensedCount:N0}");
            builder.AddContent(6, " in use");
        }
        builder.CloseElement();
    }

    private void BuildDevToolsSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "backdrop-blur-lg text-black dark:text-white " +
                                           "bg-[#ffffffb0] dark:bg-[#ffffff14] " +
                                           "border border-[#00000024] dark:border-[#ffffff24] " +
                                           "mt-6 p-4 rounded-xl");
        builder.AddMarkupContent(185, "<div class=\"text-sm font-bold mb-3\">Developer Tools Access</div>");

        if (DekuBridge.IsDevToolsAccessEnabled)
        {
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "text-[#00b481] dark:text-[#00b481] text-sm mb-2");
            builder.AddMarkupContent(188, "<i class=\"fa-solid fa-check-circle mr-1\"></i>\n                        DevTools enabled (");
            builder.AddContent(189, DekuBridge.DevToolsTimeRemaining);
            builder.AddMarkupContent(190, ")\n                    ");
            builder.CloseElement();

            if (IsWindows)
            {
                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "flex flex-col gap-2");
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMainWindowDevTools));
                builder.AddAttribute(195, "class", QuietButtonClasses);
                builder.AddMarkupContent(196, "\n                                Open Main Window DevTools\n                            ");
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n                            ");
                builder.OpenElement(198, "button");
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenActiveTabDevTools));
                builder.AddAttribute(200, "class", QuietButtonClasses);
                builder.AddMarkupContent(201, "\n                                Open Active Tab DevTools\n                            ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (IsMacOs)
            {
                builder.AddMarkupContent(202,
                    "<div class=\"text-sm text-vapp-text-secondary\"><div class=\"mb-2\">WebView is now inspectable in Safari:</div>\n" +
                    "                            <ol class=\"list-decimal list-inside space-y-1 text-xs\"><li>Open Safari</li>\n" +
                    "                                <li>Enable Develop menu: Safari → Settings → Advanced → \"Show features for web developers\"</li>\n" +
                    "                                <li>Select: Develop → WelreLio → [page to inspect]</li></ol></div>");
            }
        }
        else
        {
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "flex flex-col gap-2");
            builder.OpenElement(205, "input");
            builder.AddAttribute(206, "type", "text");
            builder.AddAttribute(207, "placeholder", "Enter access code");
            builder.AddAttribute(208, "class", TextInputClasses);
            builder.AddAttribute(209, "value", BindConverter.FormatValue(_devToolsPassword));
            builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => _devToolsPassword = value, _devToolsPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n                        ");
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryEnableDevTools));
            builder.AddAttribute(214, "class", EnableButtonClasses);
            builder.AddMarkupContent(215, "\n                            Enable DevTools\n                        ");
            builder.CloseElement();
            if (_devToolsError != null)
            {
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "text-vapp-accent-warning text-xs");
                builder.AddContent(218, _devToolsError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (IsDebugBuild)
        {
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "mt-4 pt-4 border-t border-[#00000024] dark:border-[#ffffff24]");
            builder.AddMarkupContent(221, "<div class=\"text-xs text-black dark:text-white mb-2\">Support: Generate Access Code</div>\n                        ");
            builder.OpenElement(222, "input");
            builder.AddAttribute(223, "type", "email");
            builder.AddAttribute(224, "inputmode", "email");
            builder.AddAttribute(225, "spellcheck", "false");
            builder.AddAttribute(226, "autocapitalize", "off");
            builder.AddAttribute(227, "autocorrect", "off");
            builder.AddAttribute(228, "placeholder", "User email");
            builder.AddAttribute(229, "class", TextInputClasses);
            builder.AddAttribute(230, "value", BindConverter.FormatValue(_supportEmail));
            builder.AddAttribute(231, "oninput", EventCallback.Factory.CreateBinder(this,
                (string value) => _supportEmail = value, _supportEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(_supportEmail))
            {
                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "class", "mt-2 font-mono text-sm text-center px-3 py-2 rounded select-all bg-[#ffffffb0] dark:bg-[#ffffff14] border border-[#00000024] dark:border-[#ffffff24]");
                builder.AddMarkupContent(234, "\n                                Access Code: ");
                builder.AddContent(235, DekuBridge.GenerateDevToolsPassword(_supportEmail));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static string GetVersionFromReleaseNotes()
    {
        try
        {
            var assembly = Assembly.GetAssembly(typeof(AboutDialog));
            if (assembly == null) return null;
            using var stream = assembly.GetManifestResourceStream("VulcanShared.Resources.ReleaseNotes.md");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            var firstLine = reader.ReadLine();
            if (string.IsNullOrEmpty(firstLine)) return null;
            // Handle both "@version" header and "# Version" markdown header
            var match = Regex.Match(firstLine, @"^(?:@version|#)\s*(\d+\.\d+\.\d+)");
            if (match.Success)
                return match.Groups[1].Value;
        }
        catch
        {
            // ignored
        }
        return null;
    }
    
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        logger.Info(LogMessage.Create($"OnAfterRenderAsync called, firstRender={firstRender}, pending={_pendingBackimatorStart}"));
        if (_pendingBackimatorStart)
        {
            _pendingBackimatorStart = false;
            logger.Info(LogMessage.Create($"Waiting for element {_backimatorContainerId}"));
            var exists = await VulcanJS.WaitForElementAsync(_backimatorContainerId);
            logger.Info(LogMessage.Create($"Element exists = {exists}"));
            if (exists)
                await StartBackimatorAsync();
        }
    }
    
    public void Show()
    {
        _baseDialog?.Show();
        if (!IsDeku && _releaseNotesVersion == null)
            _releaseNotesVersion = GetVersionFromReleaseNotes();
        _showLicenseInformation = AllowProProvider.GetAllowAdmin(ClientInfo.UserId)
                                  && BackendPlatformInfo.IsVulcan;
        if (_showLicenseInformation)
        {
            _userCounts = null;

            _teamBrainLicense = ServiceProvider.GetRequiredService<WelreLio.Cloud.Core.TeamBrainLicense>();
            _ = Task.Run(async () =>
            {
                _userCounts = await ((VulcanUserManager)UserManager).GetUserCountsAsync();
                await InvokeAsync(StateHasChanged);
            });
        }

        _showAccountInfo = IsDeku && !CloudConfiguration.IsEnterpriseServer;
        if (_showAccountInfo)
        {
            _servicesExpiry = AllowProProvider.GetServicesExpiry(ClientInfo.UserId);
            _servicesExpiryLabel = AllowProProvider.GetAllowTeamBrain(ClientInfo.UserId)
                ? Localizer["AccountDialog.TeamBrainServicesExpire"]
                : Localizer["AccountDialog.ProServicesExpire"];
        }
        
        _pendingBackimatorStart = true;
        _ = InvokeAsync(StateHasChanged);

        // Desktop: Reset DevTools unlock UI each time dialog opens
        if (IsDesktop)
        {
            _showDevToolsSection = false;
            _versionClickCount = 0;
            _devToolsError = null;
            _devToolsPassword = "";
            _supportEmail = "";
            StopDevToolsRefreshTimer();
        }
    }

    private async Task StartBackimatorAsync()
    {
        if (_backimatorStarted) return;

        try
        {
            var settings = new BrainSettings.BackimatorSettings
            {
                FadeInDuration = 2000
            };

            logger.Info(LogMessage.Create($"Starting backimator on element {_backimatorContainerId}"));
            await VulcanJS.StandaloneBackimatorInvokeVoidAsync("start", _backimatorContainerId, settings);
            _backimatorStarted = true;
            logger.Info(LogMessage.Create("Backimator started successfully"));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to start backimator: {ex.Message}"));
        }
    }

    private async Task StopBackimatorAsync()
    {
        if (!_backimatorStarted) return;

        try
        {
            await VulcanJS.StandaloneBackimatorInvokeVoidAsync("stop", _backimatorContainerId);
            _backimatorStarted = false;
        }
        catch
        {
            // Ignore errors during stop
        }
    }

    private void OnDialogClosed()
    {
        _ = StopBackimatorAsync().EnableExceptionLogging();
        StopDevToolsRefreshTimer();
    }
    
    private void StartDevToolsRefreshTimer()
    {
        if (_devToolsRefreshTimer != null) return;
        _devToolsRefreshTimer = new Timer(_ =>
        {
            if (!DekuBridge.IsDevToolsAccessEnabled)
                StopDevToolsRefreshTimer();
            InvokeAsync(StateHasChanged);
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    
    private void StopDevToolsRefreshTimer()
    {
        _devToolsRefreshTimer?.Dispose();
        _devToolsRefreshTimer = null;
    }    
    
    private void ShowThirdPartyNotices()
    {
        _ = StopBackimatorAsync().EnableExceptionLogging();
        _baseDialog?.Hide();
        _thirdPartyNoticesDialog.Show();
    }

    private void ShowReleaseNotes()
    {
        _ = StopBackimatorAsync().EnableExceptionLogging();
        _baseDialog?.Hide();
        PageContainerLocator.Current?.ShowReleaseNotesDialog();
    }

    private void ShowAccountSettings()
    {
        _ = StopBackimatorAsync().EnableExceptionLogging();
        _baseDialog?.Hide();
        PageContainerLocator.Current?.ShowAccountDialog();
    }

    private void OnVersionClicked()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastVersionClick).TotalSeconds > 2)
            _versionClickCount = 0; // Reset if too slow
        _lastVersionClick = now;

        _versionClickCount++;
        
        if (_versionClickCount >= 7)
        {
            _showDevToolsSection = true;
            _versionClickCount = 0;
            
            if (DekuBridge.IsDevToolsAccessEnabled)
                StartDevToolsRefreshTimer();
        }
    }

    private void TryEnableDevTools()
    {
        var email = ClientInfo.Account?.EmailAddress;
        if (string.IsNullOrWhiteSpace(email))
        {
            _devToolsError = "User email not available. Please sign in.";
            return;
        }

        if (DekuBridge.TryEnableDevToolsAccess(email, _devToolsPassword))
        {
            _devToolsError = null;
            _devToolsPassword = "";
            StartDevToolsRefreshTimer();
            StateHasChanged();
        }
        else
        {
            _devToolsError = "Invalid access code";
        }
    }

    private async Task OpenMainWindowDevTools() => await DekuBridge.OpenMainWindowDevToolsAsync();

    private async Task OpenActiveTabDevTools() => await DekuBridge.OpenActiveTabDevToolsAsync();

    public void Dispose()
    {
        StopDevToolsRefreshTimer();
    }
}
