/*
 * Runs file imports in the background through a worker pool sized by MAX_CONCURRENT_IMPORTS.
 * QueueImports turns each path into an ImportSettings and hands it to the pool, which calls
 * ExecuteImportAsync. That method picks a converter by ImportType and runs either ImportBrainAsync
 * or ImportUsersCsvAsync. Both report progress to the requesting client through one notification
 * keyed by the settings' Id, showing at most one throttled update per 300 ms. They then post a
 * success or failure notification and queue the source path for deletion, except for folder
 * imports. All notification text comes from the localizer passed to the most recent QueueImports
 * call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WelreLio;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;

namespace VulcanShared.Model;


public class Importer
{
    private const int MAX_CONCURRENT_IMPORTS = 4;

    static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Model.Importer");
    readonly MultiThreadedWorkerPool<ImportSettings> _workerPool;
    BrainProvider _brainProvider;
    TempFileDeletionHelper _tempFileDeletionHelper;
    NotificationManager _notificationManager;
    readonly EventBus _eventBus;
    readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Not set by the constructor; QueueImports assigns it, and every import, queued or running,
    /// reads the value assigned most recently.
    /// </summary>
    ILocalizer _localizer;
    readonly IUserManager _userManager;

    public void UpdateNotificationsForClient(VulcanClientInfo clientInfo)
    {
    }

    public Importer(BrainProvider brainProvider,
                    TempFileDeletionHelper tempFileDeletionHelper,
                    NotificationManager notificationManager,
                    EventBus eventBus,
                    IServiceProvider serviceProvider,
                    IUserManager userManager)
    {
        _brainProvider = brainProvider;
        _tempFileDeletionHelper = tempFileDeletionHelper;
        _notificationManager = notificationManager;
        _eventBus = eventBus;
        _serviceProvider = serviceProvider;
        _userManager = userManager;
        // The pool receives ExecuteImportAsync as the callback for each ImportSettings passed to
        // AddWork, with MAX_CONCURRENT_IMPORTS as its worker count.
        _workerPool = new MultiThreadedWorkerPool<ImportSettings>(
            MAX_CONCURRENT_IMPORTS,
            ExecuteImportAsync,
            int.MaxValue);
    }

    /// <summary>
    /// Each path becomes its own ImportSettings with its own Id, so each gets a separate
    /// notification. All of them share the same client, user, type, converter options and existing
    /// brain. An empty list queues nothing but still replaces the localizer.
    /// </summary>
    public void QueueImports(Guid clientId, Guid userId, ImportType importType, ConverterBase converter, BrainContext? existingBrainContext, List<string> paths, ILocalizer localizer)
    {
        _localizer = localizer;
        foreach (string path in paths)
        {
            QueueImport(clientId, userId, importType, converter, existingBrainContext, path);
        }
    }

    void QueueImport(Guid clientId, Guid userId, ImportType importType, ConverterBase converter, BrainContext? existingBrainContext, string path)
    {
        // Only two values from the converter are kept, the symbolic-link resolver and the
        // create-thoughts flag, and only when it is a FolderConverter; otherwise they become null
        // and false. The converter object itself is not stored, so ExecuteImportAsync builds a new
        // one.
        var settings = new ImportSettings
        {
            ClientId = clientId,
            UserId = userId,
            ImportType = importType,
            Path = path,
            ExistingBrainContext = existingBrainContext,
            ResolveSymbolicLink = (converter as FolderConverter)?.ResolveSymbolicLink,
            CreateThoughtsForFiles = (converter as FolderConverter)?.CreateThoughtsForFiles ?? false,
        };

        _workerPool.AddWork(settings);
    }

    async Task ExecuteImportAsync(ImportSettings settings)
    {
        // Each brain type gets a new converter instance per import, and only TextFile and Folders
        // receive values from the settings. UsersCsv takes a separate path with no converter.
        switch (settings.ImportType)
        {
            case ImportType.BrainArchive:
                await ImportBrainAsync(new BRZConverter(), settings);
                break;
            case ImportType.TextFile:
                await ImportBrainAsync(new PlainTextConverter(settings.ExistingBrainContext, true), settings);
                break;
            case ImportType.Folders:
                var folderImportConverter = new FolderConverter(settings.ResolveSymbolicLink, settings.CreateThoughtsForFiles);
                await ImportBrainAsync(folderImportConverter, settings);
                break;
            case ImportType.MarkdownFiles:
                await ImportBrainAsync(new MarkdownFilesConverter(), settings);
                break;
            case ImportType.ObsidianVault:
                await ImportBrainAsync(new ObsidianVaultConverter(), settings);
                break;
            case ImportType.WelreLio8Brain:
                await ImportBrainAsync(new BrainXMLConverter(), settings);
                break;
            case ImportType.WelreLio8XML:
                await ImportBrainAsync(new JavaBrainConverter(), settings);
                break;
            case ImportType.MindManager:
                await ImportBrainAsync(new MmapConverter(), settings);
                break;
            case ImportType.FreeMind:
                await ImportBrainAsync(new FreeMindConverter(), settings);
                break;
            case ImportType.XMind:
                await ImportBrainAsync(new XMindConverter(), settings);
                break;
            case ImportType.Opml:
                await ImportBrainAsync(new OpmlConverter(), settings);
                break;
            case ImportType.UsersCsv:
                await ImportUsersCsvAsync(settings);
                break;
            // An ImportType with no case here throws, so a new type needs its own case and
            // converter.
            default:
                throw new Exception($"Unknown import type {settings.ImportType}");
        }
    }

    /// <summary>
    /// Creates or updates the single progress notification identified by notificationId. The title
    /// is the localized titleId with titleExtra appended, for example the localized text followed
    /// by " (40%)". A non-null messageId replaces message with its localized text.
    /// </summary>
    void ShowProgressNotification(NotificationType type, Guid notificationId,
        string titleId, Guid clientId, string? titleExtra, string? messageId,
        string message, string? url = null)
    {
        string title = _localizer[titleId];

        if (titleExtra != null)
        {
            title += titleExtra;
        }

        if (messageId != null)
        {
            message = _localizer[messageId];
        }

        // A client that is no longer known gets no notification.
        VulcanClientInfo? clientInfo = ClientInfo.ForClientId(clientId) as VulcanClientInfo;
        if (clientInfo == null)
            return;
        VenusNotification? notification = clientInfo.GetNotification(notificationId);

        // The first call for this id creates the notification and marks it as a progress
        // notification. Later calls change it in place and ask the client to refresh, so one
        // import shows as one evolving entry.
        if (notification == null)
        {
            notification = new VenusNotification(type, notificationId)
            {
                Title = title,
                Description = message,
                Url = url,
            };

            notification.IsProgressNotification = true;
            clientInfo.AddNotification(notification);
        }
        else
        {
            notification.Type = type;
            notification.Title = title;
            notification.Description = message;
            notification.Url = url;

            clientInfo.UpdateNotifications();
        }
    }

    private void CleanUpImport(ImportSettings settings)
    {
        // Called on both success and failure, so the source path is queued for deletion either
        // way.
        _tempFileDeletionHelper.QueueForDeletion(settings.Path);
    }

    async Task ImportBrainAsync(ConverterBase converter, ImportSettings settings)
    {
        logger.Info("Starting brain import from " + settings.Path);

        // Folder imports skip CleanUpImport on both outcomes, so their source path is never queued
        // for deletion.
        bool isFolderImport = converter is FolderConverter;

        // Tags this import's messages on the NotificationManager event, which every running import
        // listens to.
        Guid jobId = Guid.NewGuid();
        // Plain message updates are not throttled and always append "..." to the title.
        Action<string> messageUpdateAction = message =>
        {
            ShowProgressNotification(NotificationType.Info, settings.Id,
                "Importer.ImportProcessing", settings.ClientId, "...", null, message);
        };

        // One stopwatch throttles both progressUpdateAction and listener. An update is shown only
        // if more than 300 ms have passed since the last shown one, and the first only once 300 ms
        // have passed since the start. Updates at 100, 250 and 320 ms show only the one at 320,
        // then the clock restarts; skipped updates are dropped, not deferred.
        Stopwatch sw = Stopwatch.StartNew();
        Action<string, int> progressUpdateAction = (message, number) =>
        {
            if (sw.ElapsedMilliseconds > 300)
            {
                ShowProgressNotification(NotificationType.Info, settings.Id,
                    "Importer.ImportProcessing",
                    settings.ClientId, $" ({number}%)", null, message);

                sw.Restart();
            }
        };


        // Turns provider notifications for jobId into client progress. Progress above 0 goes into
        // the title, and a SubProgress of 0 or more is appended to the message, with -1 meaning
        // none. Progress 40, SubProgress 75 and message "Parsing" give the title suffix " (40%)"
        // and the description "Parsing (75%)".
        EventHandler<WelreLio.Core.Notification> listener = (s, notification) =>
        {
            if (notification.Id == jobId)
            {
                string titleId = "Importer.ImportProcessing";
                string? titleExtra = null;
                if (notification.Progress > 0)
                    titleExtra = $" ({notification.Progress}%)";
                string message = notification.Message;

                if (notification.SubProgress > -1)
                    message += $" ({notification.SubProgress}%)";

                if (sw.ElapsedMilliseconds > 300)
                {
                    ShowProgressNotification(NotificationType.Info, settings.Id,
                        titleId, settings.ClientId, titleExtra, null, message);
                    sw.Restart();
                }
            }
        };

        // Assigned only inside the try block; the catch block returns, so the variable is always
        // set when it is read below.
        Guid newBrainId;

        try
        {
            // Subscribing inside the try block lets the finally block remove the handler on
            // success, on failure and on the catch block's early return alike.
            _notificationManager.NotificationReceived += listener;

            newBrainId = await _brainProvider.TryImportBrainAsync(converter, settings.ClientId, settings.UserId,
                jobId, settings.ExistingBrainContext,
                settings.Path, messageUpdateAction, progressUpdateAction);
        }
        catch (Exception ex)
        {
            logger.Error($"Exception in ImportBrainArchive: {ex}");

            // Turns the same notification into an error that shows the exception message.
            ShowProgressNotification(NotificationType.Error, settings.Id,
                    "Importer.ImportFailed", settings.ClientId, null, null, ex.Message);

            if (!isFolderImport)
                CleanUpImport(settings);
            return;
        }
        finally
        {
            _notificationManager.NotificationReceived -= listener;
        }

        string title = _localizer["Importer.ImportComplete"];
        // An import into an existing brain leaves the description empty, while a new brain gets
        // the localized prompt to open it. Either way, the URL points at the returned brain id.
        string message = settings.ExistingBrainContext != null ? "" : _localizer["Importer.OpenImportedBrain"];
        string url = $"/brain/{newBrainId}";

        var clientInfo = ClientInfo.ForClientId(settings.ClientId) as VulcanClientInfo;
        // Uses settings.Id, the same id as the progress notification, and is added rather than
        // updated. Nothing is posted if the client is no longer known, but cleanup still runs.
        var importCompleteNotification = new VenusNotification(NotificationType.Success, settings.Id)
        {
            Title = title,
            Description = message,
            Url = url,
        };
        clientInfo?.AddNotification(importCompleteNotification);

        if (!isFolderImport)
            CleanUpImport(settings);
    }

    /// <summary>
    /// Follows the same notification, throttling and listener steps as ImportBrainAsync, but calls
    /// the user manager and always queues the source path for deletion.
    /// </summary>
    async Task ImportUsersCsvAsync(ImportSettings settings)
    {
        logger.Info("Starting user import from " + settings.Path);

        Guid jobId = Guid.NewGuid();
        Action<string> messageUpdateAction = message =>
        {
            ShowProgressNotification(NotificationType.Info, settings.Id,
                "Importer.ImportProcessing", settings.ClientId, "...", null, message);
        };

        Stopwatch sw = Stopwatch.StartNew();
        Action<string, int> progressUpdateAction = (message, number) =>
        {
            if (sw.ElapsedMilliseconds > 300)
            {
                ShowProgressNotification(NotificationType.Info, settings.Id,
                    "Importer.ImportProcessing",
                    settings.ClientId, $" ({number}%)", null, message);

                sw.Restart();
            }
        };

        EventHandler<WelreLio.Core.Notification> listener = (s, notification) =>
        {
            if (notification.Id == jobId)
            {
                string titleId = "Importer.ImportProcessing";
                string? titleExtra = null;
                if (notification.Progress > 0)
                    titleExtra = $" ({notification.Progress}%)";
                string message = notification.Message;

                if (notification.SubProgress > -1)
                    message += $" ({notification.SubProgress}%)";

                if (sw.ElapsedMilliseconds > 300)
                {
                    ShowProgressNotification(NotificationType.Info, settings.Id,
                        titleId, settings.ClientId, titleExtra, null, message);
                    sw.Restart();
                }
            }
        };

        // These defaults are never read if the await fails, because the catch block returns first.
        int rowsWritten = 0;
        List<string> errorsAndWarnings = null!;

        try
        {
            _notificationManager.NotificationReceived += listener;

            (rowsWritten, errorsAndWarnings) = await _userManager.ImportUsersAsync(
                settings.ClientId, settings.UserId, jobId,
                settings.Path,
                messageUpdateAction, progressUpdateAction);
        }
        catch (Exception ex)
        {
            logger.Error($"Exception in ImportUsersCsvAsync: {ex}");

            ShowProgressNotification(NotificationType.Error, settings.Id,
                    "Importer.ImportFailed", settings.ClientId, null, null, ex.Message);

            CleanUpImport(settings);
            return;
        }
        finally
        {
            _notificationManager.NotificationReceived -= listener;
        }

        string title = _localizer["Importer.ImportComplete"];
        // The row count is formatted with N0, so 1234 gets group separators, such as "1,234"
        // depending on the culture.
        string message = _localizer.Format("ImportUsersDialog.Complete", rowsWritten.ToString("N0"));

        if(errorsAndWarnings.Count > 0)
        {
            // Errors and warnings follow a blank line, one per line, inside the success
            // notification.
            message += "\n\n" + string.Join("\n", errorsAndWarnings);
        }

        var clientInfo = ClientInfo.ForClientId(settings.ClientId) as VulcanClientInfo;
        var importCompleteNotification = new VenusNotification(NotificationType.Success, settings.Id)
        {
            Title = title,
            Description = message,
        };
        clientInfo?.AddNotification(importCompleteNotification);

        CleanUpImport(settings);
    }
}
