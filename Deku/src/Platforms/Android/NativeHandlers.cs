/*
 * Implements the Android side of the platform handler contract that shared app code calls for
 * service registration, clipboard access, lifecycle hooks, logging, storage paths and
 * shared-content intake. Window-geometry members answer with false, zeros or empty bodies.
 * Clipboard methods run on the main thread and carry binary payloads as Base64 text in an Intent
 * extra keyed by a format id, so the readers here recognise what the writers here produce. Shared
 * content arrives as a JSON file in the temp root; CheckForPendingShareDataAsync reads it under a
 * one-slot semaphore and hands it to the processor given to SetupShareExtensionProcessor, which
 * must be set first. Data-location methods build the app data paths and move legacy folders into
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Provider;
using DekuCommon;
using Deku.Services;
using Deku.Services.Platform;
using WelreLio.Client.Notes;

using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.LifecycleEvents;
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using WelreLio.Sys;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus.Model;
using Venus.Services;
using VulcanShared.Control;
using Deku.Platforms.Android.CoreImpl;
using NLog.Layouts;
using NLog.Targets;
using System.ComponentModel;

namespace Deku.Platforms.Android;
public class NativeHandlers : INativeHandlers
{
    public Action<double> BaseFontSizeAction { get; set; } = default;

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Platforms.Android.NativeHandlers");
    private VulcanClientInfo _clientInfo;
    /// <summary>
    /// Initial and maximum count of 1 make this a lock that can be held across awaits, so only one
    /// ProcessNewDataAsync call reads, processes or deletes the share file at a time; a second
    /// caller waits and then usually finds the file already gone.
    /// </summary>
    private readonly SemaphoreSlim _processingSharedDataLockSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null until SetupShareExtensionProcessor runs; ProcessNewDataAsync dereferences it as soon as
    /// a parsable share file exists, so that setup has to happen before the first pending-share
    /// check.
    /// </summary>
    private ShareExtensionProcessor? _shareExtensionProcessor;
    /// <summary>
    /// Every part of the pattern is optional, so it matches at position 0 of any input, possibly as
    /// an empty match; ParseVersion therefore reads digits and dots only from the very start of the
    /// string.
    /// </summary>
    private static readonly Regex VERSION_REGEX = new Regex(@"(?<Major>[0-9]*)(\.(?<Minor>[0-9]*))?(\.(?<Build>[0-9]*))?(\.(?<Revision>[0-9]*))?");


    /// <summary>
    /// These four are plain auto-properties with no logic in this class; setting and consuming them
    /// is up to callers.
    /// </summary>
    public string PendingUrlNavigationRequest { get; set; }
    public string PendingFileActivationRequest { get; set; }
    public string PendingReminderNavigationRequest { get; set; }
    public string[] PendingInspectableActivationRequest { get; set; }

    public void Initialize(IServiceCollection services)
    {
        // Two separate singleton registrations of the same implementation give each interface its
        // own instance, because the container caches one instance per registration rather than per
        // implementation type.
        services.AddSingleton<INativeClientUtilities, AndroidNativeCoreUtilsImpl>();
        services.AddSingleton<INativeCoreUtilities, AndroidNativeCoreUtilsImpl>();
        services.AddSingleton<IFileOpener, FileOpener>();


        services.AddSingleton<INotificationManagerService, NotificationManagerService>();

        // We don't really show windows. We may change this behaviour in the future.
        services.AddSingleton<NoOpBrowserScreenUtilities>(); // GitChangedFile need this one to be present

        // The factory forwards to the registered NoOpBrowserScreenUtilities, so resolving
        // ICursorTracker or BrowserScreenUtilities returns that same single instance instead of
        // creating a new one.
        services.AddSingleton<Venus.Services.ICursorTracker>(provider => provider.GetRequiredService<NoOpBrowserScreenUtilities>());
        services.AddSingleton<BrowserScreenUtilities>(provider => provider.GetRequiredService<NoOpBrowserScreenUtilities>());
    }

    public void OnMainPageAppearing(MainPage mainPage)
    {
    }

    /// <summary>
    /// Reports one bound at the origin sized to the main display in pixels, whatever
    /// getLogicalBounds says; the double-to-int casts drop any fractional part.
    /// </summary>
    public List<ScreenBounds> GetScreenBounds(bool getLogicalBounds)
    {
        var display = DeviceDisplay.Current.MainDisplayInfo;

        return new List<ScreenBounds>()
        {
            new ScreenBounds(0, 0, (int)display.Width, (int)display.Height, 1.0)
        };
    }

    /// <summary>
    /// Returning false with every output zeroed tells callers that no window geometry is available;
    /// SetWindowBounds, IsWindowMaximized and GetWindowRestoredBounds answer in the same way.
    /// </summary>
    public bool GetWindowBounds(Microsoft.Maui.Controls.Window window, out double x, out double y, out double width, out double height)
    {
        x = y = width = height = 0;
        return false;
    }


    public bool SetWindowBounds(Microsoft.Maui.Controls.Window window, double x, double y, double width, double height)
    {
        return false;
    }

    public bool IsWindowMaximized(Microsoft.Maui.Controls.Window window)
    {
        return false;
    }

    public bool GetWindowRestoredBounds(Microsoft.Maui.Controls.Window window, out double x, out double y, out double width, out double height)
    {
        x = 0;
        y = 0;
        width = 0;
        height = 0;
        return false;
    }

    public void MaximizeWindow(Microsoft.Maui.Controls.Window window)
    {
        // We don't need to do anything, the window always covers the whole screen
    }

    public void RemoveWindowTitleBar(Microsoft.Maui.Controls.Window window)
    {
        // No title bar on android
    }

    public void UpdateTitleBar(Microsoft.Maui.Controls.Window window)
    {
    }

    public void SetTabBarRect(Microsoft.Maui.Controls.Window window, Rect rect)
    {
        // Only important on macOS
    }

    public void SetClientInfo(VulcanClientInfo clientInfo)
    {
        _clientInfo = clientInfo;
    }

    /// <summary>
    /// Returns 0 on every call; no platform font size is read.
    /// </summary>
    public double GetBaseFontSize()
    {
        return 0;
    }

    public bool CreateSymbolicLink(string atPath, string destinationPath)
    {
        // It's not possible to create a symbolic link in the user sandbox on Android
        // Better to just not support this on Android as this is another level of accessibility I don't want to expose these features.
        return false;
    }

    public string ResolveSymbolicLink(string path)
    {
        // It's not possible to create a symbolic link in the user sandbox on Android
        // Better to just not support this on Android as this is another level of accessibility I don't want to expose these features.
        return "";
    }

    public Task<bool> HasImageInClipboardAsync()
    {
        return Task.FromResult(false);
    }

    public Task<byte[]?> GetClipboardImageAsync()
    {
        return Task.FromResult<byte[]?>(null);
    }

    public Task<bool> SetClipboardImageFromFileAsync(string filePath)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Delegates unchanged to HtmlToPdfExporter and returns its task, while the neighbouring
    /// clipboard-image and HTML-save methods report false or null without doing any work.
    /// </summary>
    public Task<string> ExportHtmlToPdfAsync(string htmlContent, string outputPath, NoteExportOptions options)
    {
        return HtmlToPdfExporter.ExportHtmlToPdfAsync(htmlContent, outputPath, options);
    }

    public Task<bool> SaveHtmlFileAsync(string htmlContent, string outputPath)
    {
        return Task.FromResult(false);
    }

    public async Task<bool> SetClipboardDataAsync(string formatId, byte[] data)
    {
        // The ClipboardManager is fetched from the application context on the UI thread. Any
        // exception inside, including the one Convert.ToBase64String throws for a null data array,
        // is logged and turned into false.
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager == null) return false;

                // Convert data to Base64 for clipboard compatibility
                var base64Data = Convert.ToBase64String(data);
                var clipData = ClipData.NewPlainText(formatId, base64Data);

                // Add custom format data
                var intent = new Intent();
                intent.PutExtra(formatId, base64Data);
                // The clip that ends up on the clipboard is an Intent clip whose label is formatId
                // and whose extra under formatId holds the Base64 text;
                // ClipboardContainsFormatAsync and GetClipboardDataAsync each match on either of
                // those two markers.
                clipData = ClipData.NewIntent(formatId, intent);

                clipboardManager.PrimaryClip = clipData;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to set clipboard data: {ex.Message}"));
                return false;
            }
        });
    }

    public async Task<bool> SetClipboardAllFormatsAsync(string formatId, byte[] data, string text, string html = null)
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager == null) return false;

                // A null data array throws here, and the catch below reports it as false.
                var base64Data = Convert.ToBase64String(data);
                var intent = new Intent();
                intent.PutExtra(formatId, base64Data);

                // Create ClipData with both text and binary data
                // Use HTML format if HTML content is provided
                ClipData clipData;
                if (!string.IsNullOrEmpty(html))
                {
                    // The first item carries the readable text, with null turned into empty, so a
                    // plain paste gets text or HTML; the clip label is the literal "text", not
                    // formatId.
                    clipData = ClipData.NewHtmlText("text", text ?? string.Empty, html);
                }
                else
                {
                    clipData = ClipData.NewPlainText("text", text ?? string.Empty);
                }
                // The binary payload travels in a second item, so readers have to scan every item;
                // GetClipboardDataAsync does and finds the extra at index 1.
                clipData.AddItem(new ClipData.Item(intent));

                clipboardManager.PrimaryClip = clipData;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to set clipboard data and text: {ex.Message}"));
                return false;
            }
        });
    }

    public async Task<bool> ClipboardContainsFormatAsync(string formatId)
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                // No clipboard manager or no current clip counts as the format being absent.
                if (clipboardManager?.PrimaryClip == null) return false;

                var clipData = clipboardManager.PrimaryClip;
                for (int i = 0; i < clipData.ItemCount; i++)
                {
                    var item = clipData.GetItemAt(i);
                    // An item matches when its Intent carries an extra named formatId, as written
                    // by both setters above; null items and items without an Intent are skipped.
                    if (item?.Intent != null && item.Intent.HasExtra(formatId))
                    {
                        return true;
                    }
                }

                // Fallback on the clip label, which SetClipboardDataAsync sets to formatId but
                // SetClipboardAllFormatsAsync sets to "text", so only the former is matched this
                // way.
                if (clipData.Description?.Label?.ToString() == formatId)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to check clipboard format: {ex.Message}"));
                return false;
            }
        });
    }

    public async Task<byte[]?> GetClipboardDataAsync(string formatId)
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager?.PrimaryClip == null) return null;

                var clipData = clipboardManager.PrimaryClip;
                for (int i = 0; i < clipData.ItemCount; i++)
                {
                    var item = clipData.GetItemAt(i);
                    // The first item whose Intent has the extra and a non-empty string wins, and
                    // later items are not examined. Malformed Base64 in that extra throws to the
                    // outer catch, which logs it and returns null.
                    if (item?.Intent != null && item.Intent.HasExtra(formatId))
                    {
                        var base64Data = item.Intent.GetStringExtra(formatId);
                        if (!string.IsNullOrEmpty(base64Data))
                        {
                            return Convert.FromBase64String(base64Data);
                        }
                    }
                }

                // Fallback: try to parse directly from clipboard text
                if (clipData.Description?.Label?.ToString() == formatId && clipData.ItemCount > 0)
                {
                    // Only the first item's plain text is tried, and only when the clip label
                    // equals formatId; text that is not valid Base64 is swallowed by the empty
                    // catch and the method returns null.
                    var textData = clipData.GetItemAt(0)?.Text?.ToString();
                    if (!string.IsNullOrEmpty(textData))
                    {
                        try
                        {
                            return Convert.FromBase64String(textData);
                        }
                        catch { }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to get clipboard data for format '{formatId}': {ex.Message}"));
                return null;
            }
        });
    }

    /// <summary>
    /// Always returns false without touching the clipboard.
    /// </summary>
    public async Task<bool> SetClipboardTextAndHtmlAsync(string text, string html)
    {
        return false;
    }



    public async Task<string> GetClipboardTextAsync()
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager != null && clipboardManager.HasPrimaryClip)
                {
                    var clipData = clipboardManager.PrimaryClip;
                    if (clipData != null && clipData.ItemCount > 0)
                    {
                        // Yields the first item's Text; null comes back when there is no clip, no
                        // item, an item without text, or a caught exception.
                        return clipData.GetItemAt(0)?.Text;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error getting text from clipboard: {ex.Message}"));
                return null;
            }
        });
    }

    public void BringWindowToForeground(IntPtr? handle = null)
    {
        var context = global::Android.App.Application.Context;
        var intent = new Intent(context, typeof(MainActivity));

        // ReorderToFront with NewTask brings the running MainActivity to the front, or starts it
        // when none is running. The handle argument is not used.
        intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ReorderToFront);

        context.StartActivity(intent);
    }

    public void SetupShareExtensionProcessor(ShareExtensionProcessor shareExtensionProcessor)
    {
        _shareExtensionProcessor = shareExtensionProcessor;
    }

    /// <summary>
    /// The result is true only when a share file was found, parsed and accepted by the processor;
    /// every other outcome gives false.
    /// </summary>
    public async Task<bool> CheckForPendingShareDataAsync()
    {
        return await ProcessNewDataAsync();
    }

    private async Task<bool> ProcessNewDataAsync()
    {
        if (IPlatformApplication.Current == null)
        {
            // This gets executed on Toast
            return false;
        }

        // The share file sits at a fixed name in the temp root resolved from the application's
        // service provider; the path is built before the lock is taken.
        var filePathResolver = IPlatformApplication.Current.Services.GetRequiredService<CoreFilePathResolver>();
        var sharedFilePath = Path.Combine(filePathResolver.ResolveTempRoot(), Constants.ShareExtensionFileName);

        var correlationId = Guid.NewGuid();
        var processedSuccessfully = false;

        // Awaited without a timeout or cancellation token, so a caller waits behind any processing
        // already in progress, including a slow ProcessAsync.
        await _processingSharedDataLockSemaphore.WaitAsync();

        try
        {
            if (File.Exists(sharedFilePath))
            {
                SharedDataSet? sharedDataSet = null;
                // A read or parse failure is logged and leaves sharedDataSet null, and a file
                // holding the JSON literal null also deserializes to null; both cases reach the
                // delete branch below.
                try
                {
                    var json = await File.ReadAllTextAsync(sharedFilePath);
                    sharedDataSet = System.Text.Json.JsonSerializer.Deserialize<SharedDataSet>(json);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error reading and paring json from {sharedFilePath}: {ex.Message}"));
                }

                if (sharedDataSet is not null)
                {
                    // A false result leaves the file on disk so a later call can retry, as the
                    // warning says. An exception from ProcessAsync or File.Delete propagates to
                    // the caller after the finally block has released the semaphore.
                    if (await _shareExtensionProcessor.ProcessAsync(sharedDataSet))
                    {
                        File.Delete(sharedFilePath); // clear the share received data after we processed it
                        processedSuccessfully = true;
                    }
                    else
                    {

                        logger.Warn(LogMessage.Create($"Did not process shared data from {sharedFilePath}. Possible that the user is not logged in. It will be processed on login."));

                    }
                }
                else
                {
                    // Removing unparsable content stops every later check from failing on the same
                    // file, yet this path still returns false.
                    logger.Error(LogMessage.Create($"Failed to deserialize shared data from {sharedFilePath}. Deleting the file to enable future processing."));
                    File.Delete(sharedFilePath); // clear the share received data after we processed it
                }
            }
            else
            {
                logger.Info(LogMessage.Create($"No shared file found at {sharedFilePath}"));
            }
        }
        finally
        {
            // Released in finally so that a throwing read, ProcessAsync or delete cannot leave the
            // semaphore held and stall every later check.
            _processingSharedDataLockSemaphore.Release();
        }

        return processedSuccessfully;
    }


    public BackendPlatformInfo GetPlatformInfo()
    {
        // Package info fetched with flags 0 is enough here, since only VersionName is read, and it
        // becomes the app version.
        PackageInfo packageInfo = global::Android.App.Application.Context.PackageManager.GetPackageInfo(global::Android.App.Application.Context.PackageName, 0);
        // Release is free-form text; for example "14" parses to Version 14.0 and "8.1.0" to 8.1.0,
        // while the raw Release string is also passed on unchanged.
        var osVersion = ParseVersion(global::Android.OS.Build.VERSION.Release);
        var appVersion = ParseVersion(packageInfo.VersionName);
        // The device id is the Android ID read from secure settings through the application's
        // content resolver.
        var deviceId = Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
        // Manufacturer and model are joined with a spaced pipe, so manufacturer "Maker" and model
        // "Model1" give "Maker | Model1".
        var deviceName = $"{(global::Android.OS.Build.Manufacturer)} | {(global::Android.OS.Build.Model)}";

        var platformInfo = BackendPlatformInfo.Create(deviceId, appVersion, EnvironmentType.DekuClient, OsType.Android, osVersion, global::Android.OS.Build.VERSION.Release, deviceName);
        return platformInfo;
    }



    public void ConfigureLogging(CoreConfiguration coreConfiguration)
    {
        var config = new NLog.Config.LoggingConfiguration();

        // Each line is a UTC timestamp, the level upper-cased and left-aligned into exactly five
        // characters (INFO and WARN gain a trailing space, longer names are cut to five), the
        // logger name and the message, all separated by pipes.
        string logFileFormat = "${longdate:universalTime=true} | ${pad:padding=-5:fixedLength=true:inner=${uppercase:${level}}} | ${logger} | ${message}";


        // Writes the chosen path back into coreConfiguration, so anything that reads LogFilePath
        // later sees ApplicationDataDirectory/Logs/Output.log; ApplicationDataDirectory has to be
        // set before this runs.
        coreConfiguration.LogFilePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs", "Output.log");

        // Rolls the file once a day, names archives by date under Logs/Archive and keeps at most
        // five of them, so older archives get deleted.
        var logFile = new FileTarget("logfile")
        {
            FileName = coreConfiguration.LogFilePath,
            Layout = logFileFormat,
            ArchiveFileName = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Logs", "Archive", "{#####}.log"), // Archive logs in the Logs folder
            ArchiveEvery = FileArchivePeriod.Day,
            ArchiveNumbering = ArchiveNumberingMode.Date,
            MaxArchiveFiles = 5, // Keep only 5 archived files
            Encoding = System.Text.Encoding.UTF8,
        };

        var logConsole = new ConsoleTarget
        {
            Layout = logFileFormat,
        };

        // Both targets receive every level from Trace to Fatal, and assigning Configuration
        // replaces whatever NLog setup existed before, including any rules added earlier.
        config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, logFile);
        config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, logConsole);


        NLog.LogManager.Configuration = config;
    }



    public void HandleLifecycleEvents(ILifecycleBuilder events, IServiceProvider serviceProvider)
    {
        events.AddAndroid(android =>
        {
            // Marks the app as not running first, then persists application state synchronously,
            // but only once the state manager reports full initialization, and only when the
            // registered state object is a PersistentApplicationState.
            android.OnPause((activity) =>
            {
                var dekuStateManager = serviceProvider.GetService<DekuStateManager>();
                dekuStateManager.AppStateSettings.ApplicationIsRunning = false;

                if(dekuStateManager.IsAppFullyInitializedAndReady)
                {
                    (serviceProvider.GetService<IPersistentApplicationState>() as PersistentApplicationState)?.Persist(force: true);
                }

                // we can't use "BrainPageLocator.SaveAllNotesAsync" because it blocks on main thread - and there was a deadlock.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The readiness check is repeated inside the background task, and a
                        // locator missing from the container means nothing is saved; failures are
                        // only logged because no caller awaits this task.
                        if (dekuStateManager.IsAppFullyInitializedAndReady)
                        {
                            var brainPageLocator = serviceProvider.GetService<BrainPageLocator>();
                            if (brainPageLocator is not null)
                                await brainPageLocator.SaveAllNotesAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Failed to save notes on pause: {ex}"));
                    }
                });


                // The background event is fired and not awaited, so OnPause returns without
                // waiting for its subscribers.
                _ = serviceProvider.GetService<EventBus>().FireGlobalStatusAsync(new(GlobalStatusEventArgs.EventType.DidEnterBackground)).EnableExceptionLogging("HandleLifecycleEvents.OnPause");
            }).OnResume(activity =>
            {
                // Mirrors OnPause by setting the running flag back to true and announcing
                // WillEnterForeground without waiting; nothing is reloaded or restored here.
                var dekuStateManager = serviceProvider.GetService<DekuStateManager>();
                dekuStateManager.AppStateSettings.ApplicationIsRunning = true;
                _ = serviceProvider.GetService<EventBus>().FireGlobalStatusAsync(new(GlobalStatusEventArgs.EventType.WillEnterForeground)).EnableExceptionLogging("HandleLifecycleEvents.OnResume");
            }).OnDestroy((activity) =>
            {
                // Activity destruction calls Startup.ExitApplicationAsync, again without awaiting
                // it, so the activity callback is not held up by shutdown.
                _ = serviceProvider.GetService<Startup>().ExitApplicationAsync(true, true).EnableExceptionLogging("HandleLifecycleEvents.OnDestroy");
            });
        });
    }





    /// <summary>
    /// Always yields null; no script is run against the BlazorWebView.
    /// </summary>
    public Task<string?> ExecuteJavascriptAsync(BlazorWebView blazorWebView, string script)
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// The app data root is a WelreLio folder under LocalApplicationData; GetBrainDataDirectory and
    /// GetMetaDBDirectory append Brains and MetaDB to it, and MoveLegacyData migrates into those
    /// paths.
    /// </summary>
    public string GetAppDataDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "WelreLio");
    }

    /// <summary>
    /// Migrates MetaDB and Brains from the context's FilesDir into the app data root and returns
    /// true only when something was actually moved; every outcome, including a caught exception,
    /// logs the elapsed time from the finally block.
    /// </summary>
    public bool MoveLegacyData()
    {
        var sw = Stopwatch.StartNew();

        try
        {
            string legacyMetaDB = global::Android.App.Application.Context.FilesDir.AbsolutePath;
            var legacyMeta = Path.Combine(legacyMetaDB, "MetaDB");
            var legacyBrains = Path.Combine(legacyMetaDB, "Brains");
            var destMeta = GetMetaDBDirectory();
            var destBrains = GetBrainDataDirectory();


            var legacyMetaExists = Directory.Exists(legacyMeta);
            var legacyBrainsExists = Directory.Exists(legacyBrains);
            var destMetaExists = Directory.Exists(destMeta);
            var destBrainsExists = Directory.Exists(destBrains);

            logger.Info(LogMessage.Create($"legacyMeta  : {legacyMeta} - exists: {legacyMetaExists}"));
            logger.Info(LogMessage.Create($"legacyBrains: {legacyBrains} - exists: {legacyBrainsExists}"));
            logger.Info(LogMessage.Create($"destMeta    : {destMeta} - exists: {destMetaExists}"));
            logger.Info(LogMessage.Create($"destBrains  : {destBrains} - exists: {destBrainsExists}"));

            // move the whole folder if legacy Meta is there and App specific Meta doesn't exist and legacy brains and App brains are there.
            // move Brains folder only.
            // if both Meta and Brains exists - copy all over - overwrite destination.



            if (legacyMetaExists == false && legacyBrainsExists == false)
            {
                logger.Info(LogMessage.Create("Legacy data not present. Nothing to move."));
                return false; // Nothing to move - legacy data is not present.
            }

            // Full move when both legacy folders are present and neither destination exists. If
            // the Brains move throws after MetaDB has moved, the catch returns false with MetaDB
            // already at its destination.
            if (legacyMetaExists && destMetaExists == false && legacyBrainsExists && destBrainsExists == false)
            {
                logger.Info(LogMessage.Create("Moving MetaDB folder..."));
                Directory.Move(legacyMeta, destMeta);
                logger.Info(LogMessage.Create("Moved MetaDB folder successfully."));
                logger.Info(LogMessage.Create("Moving Brains folder..."));
                Directory.Move(legacyBrains, destBrains);
                logger.Info(LogMessage.Create("Moved Brains folder successfully."));
                return true;
            }
            else if (legacyMetaExists == false && destMetaExists && legacyBrainsExists && destBrainsExists == false)
            {
                logger.Info(LogMessage.Create("Moving Brains folder..."));
                Directory.Move(legacyBrains, destBrains);
                logger.Info(LogMessage.Create("Moved Brains folder successfully."));
                return true;

            }
            else if (legacyBrainsExists && destBrainsExists)
            {
                logger.Info(LogMessage.Create("Looking for User/Brain folders that are in the legacy location to move..."));
                var moved = FileManager.MoveMissingUserAndBrainFolders(legacyBrains, destBrains);

                if (moved > 0)
                {
                    logger.Info(LogMessage.Create($"Moved {moved} folders."));
                    ResetMetaDb();
                    return true;
                }
            }

            // Also reached by combinations the branches above do not cover, such as a legacy
            // MetaDB with no legacy Brains, which stays where it is.
            logger.Info(LogMessage.Create("No data migration scenarios matched. Nothing moved."));
            return false;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Moving data failed: " + ex.Message));
            return false;
        }
        finally
        {
            logger.Info(LogMessage.Create($"MoveLegacyData completed in {sw.Elapsed.TotalSeconds:N1} seconds."));
        }
    }

    /// <summary>
    /// Called only after a merge moved at least one folder; an exception from the delete reaches
    /// the catch in MoveLegacyData, which then returns false even though folders were moved.
    /// </summary>
    private void ResetMetaDb()
    {
        logger.Info(LogMessage.Create("Deleting meta database to force a rebuild."));
        var metaDBDir = GetMetaDBDirectory();
        FileManager.DeleteDirectory(metaDBDir, true); // since we moved the brains data, we reset the meta db. it will be re-created or updated later.
    }

    public void SetDirectories(CoreConfiguration coreConfiguration)
    {
        // The working directory is a tmp folder under the user profile, separate from the app data
        // root, while brain data uses the same path MoveLegacyData migrates into.
        coreConfiguration.WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tmp");
        coreConfiguration.BrainDataDirectory = GetBrainDataDirectory();
    }

    private string GetBrainDataDirectory()
    {
        return Path.Combine(GetAppDataDirectory(), "Brains");
    }

    private string GetMetaDBDirectory()
    {
        return Path.Combine(GetAppDataDirectory(), "MetaDB");
    }



    #region Private Helpers
    private static Version ParseVersion(string versionString)
    {
        int majorVersion = 0;
        int minorVersion = 0;
        int buildVersion = -1;
        int revVersion = -1;

        var match = VERSION_REGEX.Match(versionString);

        if (match.Success)
        {
            // A group can succeed with an empty value. Example: "1..2" sets an empty Minor, and
            // such empty groups are skipped.
            if (match.Groups["Major"].Success && match.Groups["Major"].Value.Length > 0)
            {
                majorVersion = int.Parse(match.Groups["Major"].Value);
            }

            if (match.Groups["Minor"].Success && match.Groups["Minor"].Value.Length > 0)
            {
                minorVersion = int.Parse(match.Groups["Minor"].Value);
            }

            if (match.Groups["Build"].Success && match.Groups["Build"].Value.Length > 0)
            {
                buildVersion = int.Parse(match.Groups["Build"].Value);
            }

            if (match.Groups["Revision"].Success && match.Groups["Revision"].Value.Length > 0)
            {
                revVersion = int.Parse(match.Groups["Revision"].Value);
            }
        }

        Version build;
        // Build and revision stay -1 when absent, which selects the shorter Version constructors.
        // With "1.2..4" the empty Build stays -1, so the revision 4 is dropped and the result is
        // 1.2; with "1..2" the result is 1.0.2.
        if (revVersion > -1 && buildVersion > -1)
        {
            build = new Version(majorVersion, minorVersion, buildVersion, revVersion);
        }
        else if (buildVersion > -1)
        {
            build = new Version(majorVersion, minorVersion, buildVersion);
        }
        else
        {
            build = new Version(majorVersion, minorVersion);
        }

        return build;
    }

    #endregion




    public double GetWindowScaling(Microsoft.Maui.Controls.Window window)
    {
        // Returns the constant 100 for every window.
        return 100;
    }

    public async Task<bool> HasFilesInClipboardAsync()
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager?.PrimaryClip == null) return false;

                var clipData = clipboardManager.PrimaryClip;
                for (int i = 0; i < clipData.ItemCount; i++)
                {
                    var item = clipData.GetItemAt(i);
                    // Only items holding a file or content URI count; items holding text or
                    // Intents are ignored, and the first matching item ends the scan.
                    if (item?.Uri != null)
                    {
                        var uri = item.Uri;
                        if (uri.Scheme == "file" || uri.Scheme == "content")
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error checking for files in clipboard: {ex.Message}"));
                return false;
            }
        });
    }

    public async Task<ClipboardFileInfo[]?> GetClipboardFilesAsync()
    {
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var clipboardManager = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);
                if (clipboardManager?.PrimaryClip == null) return null;

                var clipData = clipboardManager.PrimaryClip;
                var fileInfos = new List<ClipboardFileInfo>();

                for (int i = 0; i < clipData.ItemCount; i++)
                {
                    var item = clipData.GetItemAt(i);
                    if (item?.Uri != null)
                    {
                        var uri = item.Uri;
                        // A file URI yields its local path, and Directory.Exists on it sets the
                        // folder flag; a file URI without a path is skipped entirely.
                        if (uri.Scheme == "file" && uri.Path != null)
                        {
                            var isDir = Directory.Exists(uri.Path);
                            fileInfos.Add(new ClipboardFileInfo(uri.Path, isDir));
                        }
                        else if (uri.Scheme == "content")
                        {
                            // Content URIs need special handling - for now, just add as file
                            fileInfos.Add(new ClipboardFileInfo(uri.ToString(), false));
                        }
                    }
                }

                // An empty result is reported as null rather than an empty array, the same as when
                // there is no clip at all.
                return fileInfos.Count > 0 ? fileInfos.ToArray() : null;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error getting file paths from clipboard: {ex.Message}"));
                return null;
            }
        });
    }

    public bool IsHardwareKeyboardAvailable
    {
        get
        {
            // True only when the device reports a physical keyboard type and that keyboard is
            // currently exposed; a hidden or absent keyboard, or a missing configuration, gives
            // false.
            var configuration = global::Android.App.Application.Context.Resources?.Configuration;
            if (configuration == null)
                return false;

            // Check if hardware keyboard is available
            return configuration.Keyboard != KeyboardType.Nokeys &&
                   configuration.HardKeyboardHidden == HardKeyboardHidden.No;
        }
    }

    public void FocusWebView(Microsoft.Maui.Controls.Window window)
    {
        // Android WebView focus is handled naturally by the OS
        // No special implementation needed
    }

    /// <summary>
    /// URL opening is handled by Maui's Launcher.OpenAsync API.
    /// </summary>
    public Task<bool> OpenUrlWithSystemHandlerAsync(string url)
    {
        // Returns false for every URL without opening anything.
        return Task.FromResult(false);
    }
}
