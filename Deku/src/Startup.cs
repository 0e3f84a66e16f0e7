/*
 * Drives application startup and shutdown. StartAsync sets client info and initializes search,
 * whose result tells whether this instance may keep running. If another instance is running or the
 * build is expired, it only loads English localization in the background and returns false.
 * Otherwise it starts the local resource server, share extension processing and subscription
 * renewal checks, then runs the main initialization, recording success or failure in status flags.
 * Both paths raise OnStartupFinished, and ExitApplicationAsync stops the directory verifier helper
 * before delegating exit preparation.
 */
using Deku.Services;
using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace Deku {
    public class Startup : IAppStartup {

        private readonly DekuStartup _dekuStartup;
        private readonly DekuStateManager _dekuStateManager;
        private readonly WelreLio.Core.BackendPlatformInfo _backendPlatformInfo;
        private readonly Deku.HttpServer.LocalLinkedResourceServer _localLinkedResourceServer;
        private readonly ShareExtensionProcessor _shareExtensionProcessor;
        private readonly INativeHandlers _nativeHandlers;
        private readonly AppStoreSubscriptionRenewalChecker _appStoreSubscriptionRenewalChecker;
        private readonly Services.Platform.IAttachmentSourceDirectoryVerifierHelper _asdvHelper;
        private readonly VulcanClientInfo _clientInfo;

        public bool ApplicationWasRunning => _dekuStartup.ApplicationWasRunning;
        public bool ApplicationPreviouslySurvivedMinimalTime => _dekuStartup.ApplicationPreviouslySurvivedMinimalTime;

        public event EventHandler? OnStartupFinished;
        private readonly TimeSpan EarlyReleaseWarningFrequency = TimeSpan.FromDays(3);

        public Startup(
            DekuStartup dekuStartup,
            DekuStateManager dekuStateManager,
            VulcanClientInfo clientInfo,
            BackendPlatformInfo backendPlatformInfo,
            Deku.HttpServer.LocalLinkedResourceServer localLinkedResourceServer,
            ShareExtensionProcessor shareExtensionProcessor,
            INativeHandlers nativeHandlers,
            AppStoreSubscriptionRenewalChecker appStoreSubscriptionRenewalChecker,
            Services.Platform.IAttachmentSourceDirectoryVerifierHelper asdvHelper,
            FileDownloader fileDownloader) {

            _dekuStartup = dekuStartup;
            _dekuStateManager = dekuStateManager;
            _clientInfo = clientInfo;
            _backendPlatformInfo = backendPlatformInfo;
            _localLinkedResourceServer = localLinkedResourceServer;
            _shareExtensionProcessor = shareExtensionProcessor;
            _nativeHandlers = nativeHandlers;
            _appStoreSubscriptionRenewalChecker = appStoreSubscriptionRenewalChecker;
            _asdvHelper = asdvHelper;
        }

        public bool AnotherInstanceIsRunning { get; set; }

        public bool AppIsExpired => BetaReleaseHelper.AppIsExpired;

        /// <summary>
        /// True when either condition blocks a normal start; StartAsync then returns false without
        /// running the main initialization.
        /// </summary>
        public bool NeedsHelpToStart => AnotherInstanceIsRunning || AppIsExpired;

        public bool WillStart { get; private set; } = false;

        /// <summary>
        /// Set to true only on the not-started path, and reset to false by the background task once
        /// localization has loaded.
        /// </summary>
        public bool IsInitializingLocalizationForNotStartedControl { get; private set; } = false;

        public double StartupProgress => _dekuStartup.StartupProgress;

        public bool IsStartupFinished { get; private set; } = false;

        public bool IsStartedSuccessfully { get; private set; } = false;

        /// <summary>
        /// Publicly settable; StartupFailed is derived from it, so assigning null clears the failed
        /// state.
        /// </summary>
        public Exception? StartupException { get; set; } = null;

        public bool StartupFailed => StartupException != null;

        public async Task<bool> StartAsync() {
            Stopwatch sw = Stopwatch.StartNew();
            // Only a completed successful start blocks a second call; after a failure or the
            // not-started path this flag is still false, so StartAsync can run again.
            if (IsStartedSuccessfully) {
                throw new Exception("Already started");
            }

            _nativeHandlers.SetClientInfo(_clientInfo);

            var leaveRunning = await _dekuStartup.InitializeSearchAsync();

            // InitializeSearchAsync returning false means this instance must not keep running,
            // which is read as another instance already running.
            AnotherInstanceIsRunning = leaveRunning == false;

            if (NeedsHelpToStart) {
                logger.Warn(LogMessage.Create($"Not starting. AnotherInstanceIsRunning: {AnotherInstanceIsRunning}, AppIsExpired: {AppIsExpired}"));
                IsInitializingLocalizationForNotStartedControl = true;

                // This task is not awaited, so StartAsync returns false before localization
                // finishes. IsStartupFinished stays false on this path, and OnStartupFinished is
                // raised from the background task after localization completes.
                _ = Task.Run(async () => {
                    await Localization.InitializeAsync(_backendPlatformInfo, LanguageSelection.English);
                    logger.Info(LogMessage.Create($"Localization Initialized: {sw.ElapsedMilliseconds}ms"));
                    IsInitializingLocalizationForNotStartedControl = false;
                    OnStartupFinished?.Invoke(this, EventArgs.Empty);
                }).EnableExceptionLogging(origin: "Startup.StartAsync");

                return false;
            }
            else {
                // Set before the try block, so it stays true even if the startup below throws.
                WillStart = true;
                try {
                    Utilities.OperatingSystemName = GetOsName();
                    // The returned task is not awaited, so startup continues without waiting for
                    // the server, and faults in that task do not reach the catch below.
                    _localLinkedResourceServer.StartAsync().EnableExceptionLogging(origin: "LocalLinkedResourceServer.Start");
                    _shareExtensionProcessor.Initialize();
                    _appStoreSubscriptionRenewalChecker.Start();
                    // Main initialization runs last, after the server, share extension processor
                    // and renewal checker have been started.
                    await _dekuStartup.InitializeAsync(typeof(DekuInteractionManager).Assembly);
                    // Both flags are set before the event is raised, so handlers observe the final
                    // successful state.
                    IsStartedSuccessfully = true;
                    IsStartupFinished = true;
                    OnStartupFinished?.Invoke(this, EventArgs.Empty);
                    logger.Info(LogMessage.Create($"Startup completed in {sw.ElapsedMilliseconds}ms"));
                    return true;
                }
                catch (Exception ex) {
                    logger.Error(LogMessage.Create($"Something went wrong during startup. \nException: {ex}"));
                    // Recording the exception makes StartupFailed true. The startup is then marked
                    // finished and listeners are notified before the exception is rethrown to the
                    // caller.
                    StartupException = ex;
                    IsStartupFinished = true;
                    OnStartupFinished?.Invoke(this, EventArgs.Empty);
                    throw;
                }
            }
        }

        public async Task<bool> ExitApplicationAsync(bool isNormalExit, bool writeMetaData) {
            // The null-conditional call skips stopping when no helper was supplied.
            _asdvHelper?.Stop();

            // Exit preparation completes before the exit banner is logged, so the banner marks the
            // end of shutdown work.
            await _dekuStartup.PrepareForExitAsync(isNormalExit, writeMetaData);

            logger.Info(LogMessage.Create("================================================================"));
            logger.Info(LogMessage.Create("EXITING WELRELIO..."));
            logger.Info(LogMessage.Create("================================================================"));

            return true;
        }

        private string GetOsName() {
            // Maps the platform type to a display name; any value without its own case yields
            // "Unknown".
            return _backendPlatformInfo.OsType switch {
                OsType.Windows => "Windows",
                OsType.MacOs => "macOS",
                OsType.Ios => "iOS",
                OsType.Android => "Android",
                _ => "Unknown"
            };
        }

        private static readonly WelreLio.Sys.Logging.ILogger logger = LogManager.GetLogger("Deku.Startup");
    }

    public class HttpContextAccessor : IHttpContextAccessor {
        /// <summary>
        /// Starts as null! to satisfy nullable analysis; it is expected to be assigned before it is
        /// read.
        /// </summary>
        public HttpContext HttpContext { get; set; } = null!;
    }

    public static class Utilities {
        /// <summary>
        /// Reads and writes pass straight through to DekuUtilities, so both names share one value.
        /// </summary>
        public static string OperatingSystemName {
            get => DekuUtilities.OperatingSystemName;
            set => DekuUtilities.OperatingSystemName = value;
        }

        /// <summary>
        /// Returns false, so WaitForDebuggerIfUnpackaged does not take its early return here.
        /// </summary>
        public static bool IsPackaged() => false;

        public static void WaitForDebuggerIfUnpackaged() {
            if (IsPackaged())
                return;

            if (System.Diagnostics.Debugger.IsAttached)
                return;

            Console.WriteLine("Waiting for debugger to attach to Deku (unpackaged)...");

            // Polls up to 100 times at 100 ms each, which is at most about 10 seconds, and stops
            // as soon as a debugger attaches.
            for (int i = 0; i < 100; i++) {
                if (System.Diagnostics.Debugger.IsAttached) 
                    break;

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Forwards unchanged to DekuUtilities, including the isTerminal flag.
        /// </summary>
        public static void HandleUnhandledException(string origin, Exception exception, bool isTerminal) {
            DekuUtilities.HandleUnhandledException(origin, exception, isTerminal);
        }
    }
}
