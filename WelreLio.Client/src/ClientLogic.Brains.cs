using Microsoft.VisualStudio.Threading;
using System.IO;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

/// <summary>
/// The WelreLio client backend Logic layer.
/// </summary>
public partial class ClientLogic : IClientLogic
{
  private async Task EnsureConnectorsAsync(Guid userId)
  {
    Guid requestId = Guid.NewGuid();

    await connectorDictionarySemaphore.WaitAsync();

    try
    {
      if (!localBrainLogicConnectors.ContainsKey(userId))
      {
        LocalBrainLogicConnector localBrainLogicConnector = dependencyResolver.Resolve<LocalBrainLogicConnector>();

        List<Guid> groupIds;
        if (userId != Account.LOCAL_USER_ID)
        {
          if (accounts.All(a => a.UserId != userId))
          {
            throw new Exception($"User {userId} not found");
          }
          Account account = accounts.Single(a => a.UserId == userId);
          groupIds = account.GroupIds;
          Endpoint endpoint;

          try
          {
            endpoint = (await GetEndpointsAsync()).Single(e => e.Id == account.EndpointId);
          }
          catch
          {
            throw new Exception($"Endpoint {account.EndpointId} for user {userId} not found");
          }

          // Only create a new connector if we don't have this user's endpoint.
          RemoteClientFactory clientFactory = dependencyResolver.Resolve<RemoteClientFactory>();
          RemoteClient remoteClient = clientFactory.CreateRemoteClient(endpoint, account);
          ServerLogicConnectorBase webLogicConnector = dependencyResolver.Resolve<IServerLogicConnectorFactory>().GetConnector(remoteClient, userId);
          serverLogicConnectors[userId] = webLogicConnector;
        }
        else
        {
          groupIds = new List<Guid>();
        }

        localBrainLogicConnector.SetAccountInfo(groupIds, userId, AccountType.Owner, GetAccountKey(userId), async brainId => await GetBrainKeyAsync(userId, brainId));

        localBrainLogicConnectors[userId] = localBrainLogicConnector;
      }
    }
    finally
    {
      connectorDictionarySemaphore.Release();
    }
  }

  /// <summary>
  /// Gets an endpoint by its ID.
  /// </summary>
  public async Task<Endpoint> GetEndpointByIdAsync(Guid endpointId)
  {
    return (await GetEndpointsAsync()).Single(e => e.Id == endpointId);
  }

  /// <summary>
  /// Retrieves the endpoint associated with the specified user ID.
  /// </summary>
  public async Task<Endpoint> GetEndpointByUserIdAsync(Guid userId)
  {
    Account account = accounts.Single(a => a.UserId == userId);
    return (await GetEndpointsAsync()).Single(e => e.Id == account.EndpointId);
  }

  /// <summary>
  /// Checks if an endpoint has any associated accounts.
  /// </summary>
  public bool EndpointHasAccounts(Endpoint endpoint)
  {
    return accounts.Count(a => a.EndpointId == endpoint.Id) > 0;
  }

  /// <summary>
  /// Parses the given attachment path.
  /// </summary>
  public Task<ParseAttachmentPathResponse> TryParseAttachmentPathAsync(string filePath)
  {
    return TryParseAttachmentPathInternalAsync(true, filePath);
  }

  /// <summary>
  /// Parses the given attachment path without loading access context.
  /// </summary>
  public Task<ParseAttachmentPathResponse> TryParseAttachmentPathWithoutAccessContextAsync(string filePath)
  {
    return TryParseAttachmentPathInternalAsync(false, filePath);
  }

  private async Task<ParseAttachmentPathResponse> TryParseAttachmentPathInternalAsync(bool includeAccessContext, string filePath)
  {
    Guid userId = Guid.Empty;
    string accountKey = "";
    string brainKey = "";
    Guid sourceId = Guid.Empty;
    string pathRelativeToSource = "";
    AccessContext accessContext = default;

    // Special cases
    string fileName = Path.GetFileName(filePath);

    // Getting 1 or more things like Thumbs.db when dragging in/out at /BrainsWindowsRoot/U00/B5DBC156.BRAIN/690E33D9-0150-4DEA-A4F8-02BD94ACBCEC.THOUGHT/Thumbs.db
    if (string.IsNullOrEmpty(fileName) ||
      fileName[0] == '.' ||
      fileName[0] == '~' ||
      fileName[0] == '$' ||
      fileName == "Brain.db" ||
      fileName == "Brain.db-journal" ||
      fileName.EndsWith(".Ignore", StringComparison.InvariantCultureIgnoreCase))
    {
      return ParseAttachmentPathResponse.CreateError("Invalid file name");
    }

    string brainsRootPath = ResolveBrainsRoot();

    string? warnString = null;
    string pathRelativeToUserRoot;
    if (BackendPlatformInfo.IsWindows)
    {
      // The incoming path may have a different brains root than the resolved one, e.g., if the
      // location of the brains folder has been remapped.

      // Check for expected number of path separators.
      int brainsPathSeparators = brainsRootPath.ToCharArray().Count(c => c == '\\');

      int nextSeparatorIndex = 0;
      // Walks past one more separator than the brains root contains, so nextSeparatorIndex lands
      // just after the account folder's parent. For example, a root "C:\A\B" has 2 separators, so
      // the loop stops after the 3rd separator in "C:\X\Y\U01\..." and keeps "U01\..." whatever
      // the incoming root's text is.
      for (int lastIndex = 0; lastIndex < brainsPathSeparators + 1; lastIndex++)
      {
        // Each search starts one past the previous hit, because index 168 advances it, so the same
        // separator is never counted twice.
        nextSeparatorIndex = filePath.IndexOf('\\', nextSeparatorIndex);

        if (nextSeparatorIndex == -1)
        {
          // No separator, we're not parsing a path.
          return ParseAttachmentPathResponse.CreateError("Invalid file path");
        }

        nextSeparatorIndex++;
      }

      pathRelativeToUserRoot = filePath.Substring(nextSeparatorIndex);

      // The prefix excludes the trailing separator (nextSeparatorIndex - 1). A mismatch with the
      // resolved root is only noted here and logged after a successful parse, at most once per
      // instance.
      if (!loggedDifferentBrainsPath && filePath.Substring(0, nextSeparatorIndex - 1) != brainsRootPath)
      {
        warnString = "############################################ Brains root appears to have been translated. ############################################ \n" +
          $"File path: {filePath}\n" +
          $"Brains root: {brainsRootPath}";
      }

      // Reconstruct the file path in Windows fashion with a known separator count.
      filePath = Path.Combine(brainsRootPath, pathRelativeToUserRoot);
    }
    else
    {
      if (!filePath.StartsWith(brainsRootPath, StringComparison.InvariantCultureIgnoreCase))
      {
        return ParseAttachmentPathResponse.CreateError("Invalid file path");
      }

      // The + 1 skips the separator after the root. The check above is case-insensitive and does
      // not require a separator at that position, so a sibling folder whose name starts with the
      // root's text also passes.
      pathRelativeToUserRoot = filePath.Substring(brainsRootPath.Length + 1);
    }

    string[] pathParts = pathRelativeToUserRoot.Split(Path.DirectorySeparatorChar);

    // At least account, brain and a third segment are needed. The inbox form is also checked on
    // index 1, so it needs three parts too.
    if (pathParts.Length < 3)
    {
      // Not enough parts for account/brain/source.
      return ParseAttachmentPathResponse.CreateError("Invalid file path");
    }

    accountKey = pathParts[0];
    Account? account = null;
    // "U00" is the local account's folder and has no Account record, so account stays null on this
    // branch.
    if (accountKey == "U00")
    {
      userId = Account.LOCAL_USER_ID;
    }
    else
    {
      account = Accounts.SingleOrDefault(a => a.AccountKey == pathParts[0]);
      if (account == null)
      {
        // Account not recognized.
        return ParseAttachmentPathResponse.CreateError("Account not found");
      }

      userId = account.UserId;
    }

    // Only a GUID third segment marks a brain source folder. Anything else can only be the inbox
    // folder.
    if (Guid.TryParse(pathParts[2], out sourceId))
    {
      brainKey = pathParts[1];
      // Know this is a full source key.
      string partialPath = Path.Combine(brainsRootPath, accountKey, brainKey, sourceId.ToString());
      // A path that ends at the source folder itself leaves pathRelativeToSource empty.
      if (filePath.Length > partialPath.Length + 1)
      {
        pathRelativeToSource = filePath.Substring(partialPath.Length + 1);
      }

      // Without access context, welrelio is never looked up, so an unknown brain key still parses
      // successfully.
      if (!includeAccessContext)
      {
        return ParseAttachmentPathResponse.CreateSuccess(accountKey: accountKey, brainKey: brainKey, sourceId: sourceId, pathRelativeToSource: pathRelativeToSource, accessContext: accessContext);
      }

      ClientBrain? clientBrain = ClientBrains.SingleOrDefault(a => a.BrainKey == pathParts[1] && a.UserId == userId);
      if (clientBrain == null)
      {
        // Brain not recognized under this account.
        return ParseAttachmentPathResponse.CreateError("Brain not found");
      }

      // A source ID equal to welrelio's own ID refers to welrelio folder itself, not to an item, and
      // is rejected.
      if (sourceId == clientBrain.BrainId)
      {
        return ParseAttachmentPathResponse.CreateError("Brain attachment not supported");
      }

      accessContext = await GetAccessContextAsync(userId, clientBrain.BrainId, false);
    }
    else
    {
      // Potentially a special directory? Try to determine which type.
      if (pathParts[1] == ClientBrainFilePathResolverFactory.INBOX_ROOT_FOLDER_NAME)
      {
        // brainKey stays empty and the inbox thought ID is derived from the user. The account key
        // comes from the path, so this also works when the account folder is "U00".
        sourceId = UserMetaBrainHelper.GetInboxThoughtId(userId);
        accessContext = UserMetaBrainHelper.GetAccessContext(userId, accountKey);
        return ParseAttachmentPathResponse.CreateSuccess(accountKey: accountKey, brainKey: brainKey, sourceId: sourceId, pathRelativeToSource: pathRelativeToSource, accessContext: accessContext);
      }

      // Not recognized brain source path.
      return ParseAttachmentPathResponse.CreateError("Invalid file path");
    }

    // The warning is logged only on a full brain-source parse. The early returns above skip it and
    // leave the flag unset.
    if (warnString != null)
    {
      loggedDifferentBrainsPath = true;
      logger.Info(LogMessage.Create(warnString));
    }

    return ParseAttachmentPathResponse.CreateSuccess(accountKey: accountKey, brainKey: brainKey, sourceId: sourceId, pathRelativeToSource: pathRelativeToSource, accessContext: accessContext);
  }

  /// <summary>
  /// Checks if an attachment with a identical file path exists
  /// We ignore file access attachments, since the actual file path to a "file" access attachment is stored in its Data
  /// <param name="filePath">Absolute file path, such as C:\Users\username\Documents\WelreLio\U00\jqhSED\...</param>
  /// </summary>
  public async Task<AttachmentsResponse> AttachmentExistsAsync(AccessContext accessContext, Guid sourceId, Attachment.EntityType sourceType, string filePath)
  {
    AttachmentsResponse attachmentsResponse = await (await GetLocalBrainLogicConnectorAsync(accessContext.UserId)).GetAllAttachmentsAsync(accessContext.BrainId, sourceId, sourceType);
    if (!attachmentsResponse.IsSuccess())
    {
      return attachmentsResponse;
    }

    BrainFilePathResolver brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
    List<Attachment> attachments = [];

    // The loop stops at the first match, so the response carries zero or one attachment. The
    // response's list is replaced in place.
    foreach (Attachment? attachment in attachmentsResponse.Data.Attachments)
    {
      // File-access attachments keep their real path in Data, so their resolved location is not
      // compared. The comparison is an exact, case-sensitive string match.
      if (attachment.Type != AttachmentType.FileAccess && brainFilePathResolver.ResolveFullAttachmentLocation(attachment) == filePath)
      {
        attachments.Add(attachment);
        break;
      }
    }

    attachmentsResponse.Data.Attachments = attachments;
    return attachmentsResponse;
  }

  /// <summary>
  /// Retrieves the path of a brain thumbnail from the server.
  /// </summary>
  /// <returns>The path of the downloaded thumbnail.</returns>
  public async Task<string> GetBrainThumbnailPathAsync(ExtendedBrainInfo brain)
  {
    string localThumbnailPath = applicationFilePathResolver.ResolveBrainThumbnailPath(brain.Id, false);
    Directory.CreateDirectory(Path.GetDirectoryName(localThumbnailPath));

    FileInfo localThumbnailInfo = new FileInfo(localThumbnailPath);

    // Only can generate locally when we have a healthy local access: not remote-only and a real access type.
    bool canGenerateLocally = !brain.IsRemoteOnly && brain.AccessContext.AccessType != AccessType.NoValue;

    // The cached file is refreshed when it is missing, empty, older than THUMBNAIL_EXPIRATION, or,
    // for locally renderable brains only, older than welrelio's ThumbnailDate.
    bool needsRefresh = !localThumbnailInfo.Exists ||
      (localThumbnailInfo.Exists && localThumbnailInfo.Length == 0) ||
      DateTime.UtcNow.Subtract(localThumbnailInfo.LastWriteTimeUtc) > ClientBrain.THUMBNAIL_EXPIRATION ||
      (canGenerateLocally && localThumbnailInfo.Exists && localThumbnailInfo.LastWriteTimeUtc < brain.ThumbnailDate);

    if (needsRefresh)
    {
      // Save to local cache
      await using (FileStream thumbnailStream = File.Open(localThumbnailPath, FileMode.Create))
      {
        if (canGenerateLocally)
        {
          await brainThumbnailGenerator.Value.GenerateBrainThumbnailAsync(brain.AccessContext, thumbnailStream);
        }
        else
        {
          BlobReadResponse blobReadResponse = await (await GetServerLogicConnectorAsync(brain.UserId)).GetBrainThumbnailAsync(brain.Id);
          if (blobReadResponse.IsSuccess())
          {
            await blobReadResponse.Stream.CopyToAsync(thumbnailStream);
          }
          else
          {
            logger.Error(LogMessage.Create("Error retrieving remote thumbnail " + string.Join("\n", blobReadResponse.Errors)));
          }
        }
      }

    }

    // A fresh FileInfo is needed because the earlier instance's Length reflects the file before
    // the rewrite.
    localThumbnailInfo = new FileInfo(localThumbnailPath);
    if (localThumbnailInfo.Length == 0)
    {
      // An empty file is deleted so the next call sees it as missing. The path is still returned
      // even though no file exists at it.
      File.Delete(localThumbnailPath);
    }

    // A re-render is only scheduled after a local render, since remote thumbnails were not drawn
    // here.
    if (canGenerateLocally && needsRefresh)
    {
      // Did we have to render using a fallback font because this brain's
      // preferred font isn't cached yet? If so, kick off a background
      // download of the preferred font and, once it lands, re-render.
      TryScheduleFontDownloadRerenderAsync(brain, localThumbnailPath);
    }

    return localThumbnailPath;
  }

  private void TryScheduleFontDownloadRerenderAsync(ExtendedBrainInfo brain, string localThumbnailPath)
  {
    var status = fontDownloadStatus.Value;
    if (status is null) return;

    // Fire and forget; the main render is already done. If the fonts
    // arrive, we produce a correct thumbnail and update welrelio's
    // thumbnail date so the change is detected.
    _ = Task.Run(async () =>
    {
      try
      {
        // Determine welrelio's preferred font without re-rendering.
        BrainSettingsResponse? localSettings = await GetLocalLogicForBrainSettingsAsync(brain);
        if (localSettings is null || !localSettings.IsSuccess()) return;

        string? name = localSettings.BrainSettings?.LocalFontName;
        // LocalFontName takes precedence, and FontName is used only when the local name is blank
        // or the default. If both are default, nothing is downloaded, so no re-render is needed.
        if (string.IsNullOrWhiteSpace(name) || name == BrainSettings.DefaultFontName)
          name = localSettings.BrainSettings?.FontName;
        if (string.IsNullOrWhiteSpace(name) || name == BrainSettings.DefaultFontName) return;

        Task? pending = status.GetPendingDownloadAsync(name);
        if (pending is null) return; // Font was already downloaded (or never queued).

        await pending;

        // Re-render after the font has arrived.
        await using (FileStream fileStream = File.Open(localThumbnailPath, FileMode.Create))
        {
          await brainThumbnailGenerator.Value.GenerateBrainThumbnailAsync(brain.AccessContext, fileStream);
        }

        LocalBrainLogicConnector connector = await GetLocalBrainLogicConnectorAsync(brain.UserId);
        // Touching the thumbnail date makes ThumbnailDate newer than the file, which drives the
        // refresh rule in GetBrainThumbnailPathAsync.
        await connector.TouchBrainThumbnailDateAsync(brain.Id);
      }
      catch (Exception ex)
      {
        logger.Warn(LogMessage.Create($"Background thumbnail re-render failed for brain {brain.Id}: {ex}"));
      }
    });
  }

  private async Task<BrainSettingsResponse?> GetLocalLogicForBrainSettingsAsync(ExtendedBrainInfo brain)
  {
    // Any failure to resolve or read settings yields null, so the background re-render quietly
    // stops.
    try
    {
      BrainLogic brainLogic = dependencyResolver.Resolve<BrainLogic>();
      return await brainLogic.GetBrainSettingsAsync(brain.AccessContext);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Creates a new brain for the given user with the specified brain name.
  /// </summary>
  public async Task<ExtendedBrainInfo?> CreateBrainAsync(Guid userId, string brainName)
  {
    // Normalize brain name to remove leading and trailing spaces
    brainName = brainName.Trim();

    // A whitespace-only name becomes empty after trimming and creates nothing.
    if (string.IsNullOrEmpty(brainName))
    {
      return null;
    }

    Guid newBrainId = Guid.NewGuid();

    await using (ClientDataConnection conn = clientDataConnectionManager.GetConnection())
    {
      ClientBrain clientBrain = ClientBrain.CreateNew(newBrainId, userId);
      // BrainKeyInt starts at the cached brain count and is incremented before each insert, so the
      // first attempt uses count + 1.
      clientBrain.BrainKeyInt = clientBrains.Count();
      Exception? exception;
      do
      {
        clientBrain.BrainKeyInt++;
        exception = await conn.TryInsertWithConstraintAsync(clientBrain);
      } while (exception?.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteException && sqliteException.SqliteErrorCode == 19 && sqliteException.Message.Contains("ClientBrains.BrainKey"));

      if (exception != null)
      {
        throw exception;
      }

      // The in-memory list is updated only after the row has been inserted.
      clientBrains.Add(clientBrain);

      Dictionary<Guid, AccessType> brainAccess = new Dictionary<Guid, AccessType>();
      brainAccess.Add(userId, AccessType.Admin);

      await conn.ReplaceBrainAccessEntriesAsync(clientBrain.BrainId, brainAccess);

      // A global Brain row may already exist for this ID. One is inserted as Active only when it
      // is missing.
      Brain? globalBrain = await GetClientBrainAsync(conn, newBrainId);
      if (globalBrain == null)
      {
        globalBrain = new Brain() { Id = newBrainId, BrainState = BrainState.Available };
        await conn.InsertAsync(globalBrain);
      }

      await conn.SaveChangesAsync();
    }

    // Create the brain's folder and Brain.db before the brain is initialized in it.
    await brainDataConnectionManager.InitializeNewBrainAsync(await GetAccessContextAsync(userId, newBrainId, false));
    LocalBrainLogicConnector brainLogicConnector = await GetLocalBrainLogicConnectorAsync(userId);
    // If initialization fails, the client brain row and access entries saved above remain, and
    // null is returned.
    if ((await brainLogicConnector.InitializeNewBrainAsync(newBrainId, brainName)).IsSuccess())
    {
      await WriteMetaDataAsync();

      AccessContext accessContext = await GetAccessContextAsync(userId, newBrainId, false);
      BrainFilePathResolver brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
      string cachedThumbnailPath = applicationFilePathResolver.ResolveBrainThumbnailPath(newBrainId, false);

      BrainUser brainUser = await GetBrainUserAsync(userId, newBrainId);

      // Create a default pin for the home thought as the value may have been applied.
      BrainSettingsResponse brainSettingsResponse = await brainLogicConnector.GetBrainSettingsAsync(newBrainId);
      if (brainSettingsResponse.IsSuccess())
      {
        BrainInfo brainInfo = BrainInfo.FromSettings(newBrainId, brainSettingsResponse.BrainSettings);
        if (brainInfo.HomeThoughtId != Guid.Empty)
        {
          IdResponse pinResponse = await brainLogicConnector.CreatePinAsync(newBrainId, brainInfo.HomeThoughtId);
          if (!pinResponse.IsSuccess())
          {
            string errors = pinResponse.Errors.Any()
              ? string.Join(", ", pinResponse.Errors)
              : "Unknown error";
            logger.Warn(LogMessage.Create($"Failed to create default home thought pin for brain {newBrainId}: {errors}"));
          }
        }

        // A null result can also mean the settings read failed after welrelio was initialized.
        return new ExtendedBrainInfo(brainInfo, userId, brainLogicConnector, accessContext, brainFilePathResolver, BrainStatus.Local, true, cachedThumbnailPath, brainUser, BrainDatabaseState.Valid);
      }
    }

    return null;
  }

  /// <summary>
  /// Implements the details of moving a brain folder for an account change.
  /// </summary>
  public async Task AssociateBrainAsync(AccessContext originalAccessContext, Account account)
  {
    try
    {
      string sourceFolder = brainFilePathResolverFactory.ResolveBrainDirectory(originalAccessContext);

      string brainDataDirectory = _coreSettings.UserBrainDataDirectory ?? applicationFilePathResolver.GetBrainDataDirectory();

      string destinationFolder = Path.Combine(brainDataDirectory, GetAccountKey(account.UserId), originalAccessContext.BrainKey);
      // Only the parent is created, because Directory.Move requires that the destination itself
      // does not exist.
      Directory.CreateDirectory(new DirectoryInfo(destinationFolder).Parent.FullName);

      Directory.Move(sourceFolder, destinationFolder);
    }
    catch (IOException ex)
    {
      logger.Warn(LogMessage.Create($"Exception moving folder:\n{ex}"));
      await notificationManager.RaiseAlertAsync(ClientId, Localization.GetText("UserAlert.UnexpectedError"), Localization.GetText("Sync.Error.CouldNotMoveFolderToUser"));
      // On an IO failure, the database is not touched, so the ClientBrain record still points at
      // the original user.
      return;
    }

    // Welrelio is looked up by the original user, because UserId is reassigned on the next line.
    ClientBrain clientBrain = clientBrains.Single(b => b.BrainId == originalAccessContext.BrainId && b.UserId == originalAccessContext.UserId);
    clientBrain.UserId = account.UserId;

    await using (ClientDataConnection conn = clientDataConnectionManager.GetConnection())
    {
      conn.Update(clientBrain);

      Dictionary<Guid, AccessType> brainAccess = new Dictionary<Guid, AccessType>();
      brainAccess.Add(account.UserId, AccessType.Admin);

      // Replacing access entries makes the new account the single Owner entry in that set.
      await conn.ReplaceBrainAccessEntriesAsync(clientBrain.BrainId, brainAccess);

      // Doesn't remove other users access - that is taken care of by modifying this brain users access level.
      await conn.SaveChangesAsync();
    }

    await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId: account.UserId, brainId: Guid.Empty, changeType: BrainChangeType.BrainDataChanged));
  }

  /// <summary>
  /// Implements the meta detail functionality of client side brain setting changes.
  /// </summary>
  public async Task ModifyClientBrainAsync(AccessContext accessContext, Func<ClientBrain, Task> func)
  {
    // The callback mutates the cached ClientBrain before it is persisted. If the callback throws,
    // nothing is saved, but partial changes stay in memory.
    ClientBrain clientBrain = ClientBrains.Single(b => b.BrainId == accessContext.BrainId && b.UserId == accessContext.UserId);

    await func.Invoke(clientBrain);

    await using (ClientDataConnection conn = clientDataConnectionManager.GetConnection())
    {
      conn.Update(clientBrain);
      await conn.SaveChangesAsync();
    }
  }

  /// <summary>
  /// Sets the last sync date for the specified access context.
  /// </summary>
  public async Task SetLastSyncDateAsync(AccessContext accessContext, DateTime syncDate)
  {
    ClientBrain clientBrain = ClientBrains.Single(b => b.BrainId == accessContext.BrainId && b.UserId == accessContext.UserId);

    clientBrain.LastSyncDate = syncDate;

    await using (ClientDataConnection conn = clientDataConnectionManager.GetConnection())
    {
      conn.Update(clientBrain);
      await conn.SaveChangesAsync();
    }
  }
  /// <summary>
  /// Gets the minimum versions for recommended and required updates from welrelio settings.
  /// </summary>
  public async Task<(string minimumVersionRecommended, string minimumVersionRequired)> GetMinimumVersionsAsync(Guid userId, Guid brainId)
  {
    LocalBrainLogicConnector connector = await GetLocalBrainLogicConnectorAsync(userId);
    BrainSettingsResponse response = await connector.GetBrainSettingsAsync(brainId);
    // The response is not checked for success before BrainSettings is read.
    BrainSettings brainSettings = response.BrainSettings;

    string mv = brainSettings.MinimumVersionRecommended;
    string rv = brainSettings.MinimumVersionRequired;

    return (mv, rv);
  }

  /// <summary>
  /// Sets the state of a brain
  /// </summary>
  public Task SetBrainStateAsync(AccessContext accessContext, BrainState brainState)
  {
    return SetBrainStateInternalAsync(accessContext.BrainId, accessContext.UserId, brainState);
  }

  /// <summary>
  /// Sets the state of a brain
  /// </summary>
  public Task SetBrainStateAsync(Guid brainId, Guid userId, BrainState brainState)
  {
    return SetBrainStateInternalAsync(brainId, userId, brainState);
  }

  private async Task SetBrainStateInternalAsync(Guid brainId, Guid userId, BrainState brainState)
  {
    await using (ClientDataConnection conn = clientDataConnectionManager.GetConnection())
    {
      Brain? brain = await GetClientBrainAsync(conn, brainId);

      // The user ID is recorded as context only for non-Active states. Active clears it.
      string brainStateContext = brainState == BrainState.Available ? "" : userId.ToString();

      if (brain == null)
      {
        // Add
        brain = new Brain() { Id = brainId, BrainState = brainState, BrainStateContext = brainStateContext };
        await conn.InsertAsync(brain);
      }
      else
      {
        brain.BrainState = brainState;
        brain.BrainStateContext = brainStateContext;
        conn.Update(brain);
      }

      await conn.SaveChangesAsync();
    }

    await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId, brainId, BrainChangeType.StateChanged, brainState));
  }
}
