/*
 * Hands out GUIDs that stand for downloadable attachments or file paths, grouped per client, plus
 * a separate table of longer-lived IDs for file paths. Each GetFileRequestId call refreshes the
 * client's last-access time through VerifyClientInfoMap and adds a DownloadTarget to that client's
 * inner map. GetDownloadTarget later turns the GUID back into that target. A timer drops clients
 * idle for over a minute and registrations older than 24 hours, and all maps share one lock. When
 * the platform reports IsDeku, every client ID collapses to Guid.Empty and no timer is created, so
 * nothing is cleaned up.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace VulcanShared.Model;

public class FileDownloadManager
{
    private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.FullName);

    private object _dictionaryLock = new object();
    private WelreLio.Core.BackendPlatformInfo _backendPlatformInfo;
    /// <summary>
    /// The outer key is the client ID and the inner key is the file request ID; an inner map lives
    /// only as long as its client entry survives cleanup.
    /// </summary>
    private Dictionary<Guid, Dictionary<Guid, DownloadTarget>> _clientInfoTargetRequestLookup;
    /// <summary>
    /// Only VerifyClientInfoMap sets this, so lookups through GetDownloadTarget do not keep a
    /// client alive.
    /// </summary>
    private Dictionary<Guid, DateTime> _clientInfoLastAccessed;
    /// <summary>
    /// Keyed by the stable ID; cleanup compares RegisteredAt (UTC) against
    /// _stableFileDownloadTimeout.
    /// </summary>
    private Dictionary<Guid, (string FilePath, Guid UserId, DateTime RegisteredAt)> _stableFileDownloads;
    private System.Threading.Timer? _cleanupTimer;
    private TimeSpan _clientIdleTimeBeforeCleanup = TimeSpan.FromMinutes(1);
    private TimeSpan _cleanupInterval = TimeSpan.FromMinutes(1);
    private TimeSpan _stableFileDownloadTimeout = TimeSpan.FromHours(24);

    public FileDownloadManager(WelreLio.Core.BackendPlatformInfo backendPlatformInfo)
    {
        _backendPlatformInfo = backendPlatformInfo;
        _clientInfoTargetRequestLookup = new Dictionary<Guid, Dictionary<Guid, DownloadTarget>>();
        _clientInfoLastAccessed = new Dictionary<Guid, DateTime>();
        _stableFileDownloads = new Dictionary<Guid, (string, Guid, DateTime)>();

        if (!backendPlatformInfo.IsDeku)
        {
            _cleanupTimer = new System.Threading.Timer(CleanupOldClientInfos, null, _cleanupInterval, _cleanupInterval);
        }
    }

    /// <summary>
    /// When IsDeku is set, every caller is mapped onto the Guid.Empty slot and shares one target
    /// map; cleanup skips Guid.Empty, so that slot is kept.
    /// </summary>
    private Guid ProcessClientId(Guid clientId)
    {
        if (_backendPlatformInfo.IsDeku)
        {
            return Guid.Empty;
        }
        else
        {
            return clientId;
        }
    }

    /// <summary>
    /// Returns null both when the client has no map, for example after cleanup removed it, and when
    /// the request ID is unknown; only the second case reaches the log line at the end.
    /// </summary>
    public DownloadTarget? GetDownloadTarget(Guid clientId, Guid fileRequestId)
    {
        clientId = ProcessClientId(clientId);
        Dictionary<Guid, DownloadTarget>? targetLookup;
        lock (_dictionaryLock)
        {
            // The outer map and the inner per-client map are both read under the lock.
            if (!_clientInfoTargetRequestLookup.TryGetValue(clientId, out targetLookup))
            {

                logger.Info(LogMessage.Create($"GDT_Prob: Client info targetLookup not found clientId: {clientId}"));
                return null;
            }
            if (targetLookup.TryGetValue(fileRequestId, out var target))
            {
                return target;
            }
        }

        logger.Info(LogMessage.Create($"GDT_Prob: Target not found clientId: {clientId} fileRequestId: {fileRequestId}"));
        return null;
    }

    public Guid GetFileRequestId(Guid clientId, Attachment attachment, Guid userId)
    {
        clientId = ProcessClientId(clientId);
        // Creates the client's map on first use and stamps its access time; with a one-minute tick
        // and a one-minute idle limit, targets disappear between one and two minutes after the
        // client's last call here.
        var targetLookup = VerifyClientInfoMap(clientId);
        Guid fileRequestId = Guid.NewGuid();
        // The inner map is written under the same lock that guards the outer maps.
        lock (_dictionaryLock)
        {
            targetLookup.Add(fileRequestId, new DownloadTarget(attachment, userId));
        }
        return fileRequestId;
    }

    public Guid GetFileRequestId(Guid clientId, string path, Guid userId)
    {
        clientId = ProcessClientId(clientId);
        var targetLookup = VerifyClientInfoMap(clientId);
        Guid fileRequestId = Guid.NewGuid();
        lock (_dictionaryLock)
        {
            targetLookup.Add(fileRequestId, new DownloadTarget(path, userId));
        }
        return fileRequestId;
    }

    /// <summary>
    /// Registers a file for download and returns a stable ID that doesn't become invalid over time
    /// </summary>
    public Guid RegisterFileForDownload(string filePath, Guid userId)
    {
        Guid stableId = Guid.NewGuid();
        lock (_dictionaryLock)
        {
            _stableFileDownloads[stableId] = (filePath, userId, DateTime.UtcNow);
        }
        return stableId;
    }

    /// <summary>
    /// Gets file path and user ID by stable ID
    /// </summary>
    public (string FilePath, Guid UserId)? GetFilePathForDownload(Guid stableId)
    {
        lock (_dictionaryLock)
        {
            if (_stableFileDownloads.TryGetValue(stableId, out var info))
            {
                return (info.FilePath, info.UserId);
            }
        }
        return null;
    }

    /// <summary>
    /// Removes a stable file download registration by ID
    /// </summary>
    public void RemoveStableFileDownload(Guid stableId)
    {
        lock (_dictionaryLock)
        {
            _stableFileDownloads.Remove(stableId);
        }
    }

    private Dictionary<Guid, DownloadTarget> VerifyClientInfoMap(Guid clientId)
    {
        Dictionary<Guid, DownloadTarget> targetLookup;
        lock (_dictionaryLock)
        {
            _clientInfoLastAccessed[clientId] = DateTime.UtcNow;

            if (!_clientInfoTargetRequestLookup.TryGetValue(clientId, out targetLookup!))
            {
                targetLookup = new Dictionary<Guid, DownloadTarget>();
                _clientInfoTargetRequestLookup.Add(clientId, targetLookup);
            }
        }
        return targetLookup;
    }

    private void CleanupOldClientInfos(object? state)
    {
        DateTime now = DateTime.UtcNow;
        // The timer callback runs on a thread-pool thread, so it takes the same lock as the public
        // methods; keys are collected with ToList before removal because a Dictionary cannot
        // change while it is enumerated.
        lock (_dictionaryLock)
        {
            // Clean up temporary client info
            foreach (var clientIdToRemove in _clientInfoLastAccessed
                .Where(kv => now - kv.Value > _clientIdleTimeBeforeCleanup && kv.Key != Guid.Empty)
                .Select(kv => kv.Key)
                .ToList())
            {
                // Dropping the whole inner map invalidates every request ID issued to that client.
                _clientInfoTargetRequestLookup.Remove(clientIdToRemove);
                _clientInfoLastAccessed.Remove(clientIdToRemove);
            }

            // Clean up expired stable downloads
            foreach (var idToRemove in _stableFileDownloads
                .Where(kv => now - kv.Value.RegisteredAt > _stableFileDownloadTimeout)
                .Select(kv => kv.Key)
                .ToList())
            {
                // An entry registered at 10:00 UTC is removed at the first tick after 10:00 the
                // following day.
                _stableFileDownloads.Remove(idToRemove);
            }
        }
    }

    ~FileDownloadManager()
    {
        _cleanupTimer?.Dispose();
    }

    /// <summary>
    /// Holds either an Attachment or a Path, depending on which constructor was used, with the
    /// other left null, plus the user the ID was issued for.
    /// </summary>
    public class DownloadTarget
    {
        public Attachment? Attachment { get; private set; }
        public string? Path { get; private set; }
        public Guid UserId { get; private set; }

        public DownloadTarget(Attachment attachment, Guid userId)
        {
            Attachment = attachment;
            UserId = userId;
        }

        public DownloadTarget(string path, Guid userId)
        {
            Path = path;
            UserId = userId;
        }
    }
}
