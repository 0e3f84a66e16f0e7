/*
 * Runs a brain's data integrity scan. On first use it reflects over the executing assembly,
 * resolves each concrete BrainDataIntegrityTask and EntityDataIntegrityTask<T> subclass through
 * the dependency resolver, and caches each instance with its ProcessAsync method. GoAsync pauses
 * file-system event processing and builds one DataIntegrityRunContext. It then runs every brain
 * task and every entity task, each on its own connection that is saved on success and always
 * disposed. Attachments that tasks queued in EntitiesPendingFurtherProcessing are deleted with
 * tombstones, the Evictor's collected changes are published as one data-changed event, and any
 * issues or messages go to a JSON log beside the brain's attachments.
 */
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.DataIntegrity;

public sealed class DataIntegrityTaskRunner
{
  /// <summary>
  /// Maps each entity type to its task instances, each keyed by the instance and paired with its
  /// ProcessAsync(DataIntegrityRunContext, entityType) method. Instances are resolved once at
  /// discovery and reused for every later run.
  /// </summary>
  private readonly Dictionary<Type, Dictionary<object, MethodInfo>> entityTaskRegistry
    = [];

  /// <summary>
  /// Pairs each brain-level task instance (Item1) with its ProcessAsync(DataIntegrityRunContext)
  /// method (Item2), in the order reflection returned the types.
  /// </summary>
  private readonly List<Tuple<object, MethodInfo>> brainTaskRegistry = [];

  private readonly IDependencyResolver dependencyResolver;

  private readonly IBrainDataConnectionManager brainDataConnectionManager;

  private readonly BackendPlatformInfo _backendPlatformInfo;

  private readonly UndoRedoManager undoRedoManager;

  private readonly EventBus eventBus;

  private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;

  private readonly IClientLogic clientLogic;

  /// <summary>
  /// Set only inside _discoveryLock, and only after DiscoverAndRegisterTasks returns.
  /// </summary>
  private bool _tasksDiscovered;

  private readonly object _discoveryLock = new();

  private static readonly ILogger logger = LogManager
    .GetLogger("WelreLio.Core.DataIntegrity.DataIntegrityTaskRunner");

  /// <summary>
  /// Using flawed reasoning that the runner should be created using dependency injection, the runner will only receive service 
  /// dependencies. Since DI doesn't know which data connection to inject, there's no good way to use entity frameworks from this 
  /// class.
  /// </summary>
  public DataIntegrityTaskRunner(
    IDependencyResolver dependencyResolver,
    IBrainDataConnectionManager brainDataConnectionManager,
    BackendPlatformInfo backendPlatformInfo,
    UndoRedoManager undoRedoManager,
    EventBus eventBus,
    IBrainFilePathResolverFactory brainFilePathResolverFactory,
    IClientLogic clientLogic)
  {
    this.dependencyResolver = dependencyResolver;
    this.brainDataConnectionManager = brainDataConnectionManager;
    _backendPlatformInfo = backendPlatformInfo;
    this.undoRedoManager = undoRedoManager;
    this.eventBus = eventBus;
    this.brainFilePathResolverFactory = brainFilePathResolverFactory;
    this.clientLogic = clientLogic;
  }

  /// <summary>
  /// The first check skips the lock once discovery is done. The second check, inside the lock,
  /// stops a caller that waited on the lock from registering every task again.
  /// </summary>
  private void EnsureTasksDiscovered()
  {
    if (_tasksDiscovered)
    {
      return;
    }

    lock (_discoveryLock)
    {
      if (_tasksDiscovered)
      {
        return;
      }

      DiscoverAndRegisterTasks();
      _tasksDiscovered = true;
    }
  }

  /// <summary>
  /// Only the executing assembly is scanned, so tasks in other assemblies are never registered.
  /// Abstract types are dropped before matching.
  /// </summary>
  private void DiscoverAndRegisterTasks()
  {
    var allTypes = Assembly.GetExecutingAssembly()
      .GetTypes()
      .Where(t => !t.IsAbstract)
      .ToList();

    logger.Debug(LogMessage.Create($"Scanning {allTypes.Count} types for data integrity tasks"));

    foreach (var type in allTypes)
    {
      // The generic base check comes first. Anything else assignable to BrainDataIntegrityTask
      // becomes a brain task, and all other types are ignored.
      if (IsEntityDataIntegrityTask(type))
      {
        var entityType = GetEntityTypeFromTask(type);
        RegisterEntityTask(entityType, type);
      }
      else if (typeof(BrainDataIntegrityTask).IsAssignableFrom(type))
      {
        RegisterBrainTask(type);
      }
    }

    logger.Debug(LogMessage.Create($"Registered {brainTaskRegistry.Count} brain tasks and " +
      $"{entityTaskRegistry.Values.Sum(d => d.Count)} entity tasks"));
  }

  /// <summary>
  /// Walks the whole base-class chain, so an indirect subclass still counts (for example Foo :
  /// FooBase : EntityDataIntegrityTask&lt;Attachment&gt;). Closed generic bases are compared
  /// through GetGenericTypeDefinition.
  /// </summary>
  private static bool IsEntityDataIntegrityTask(Type type)
  {
    var baseType = type.BaseType;
    while (baseType != null)
    {
      if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(EntityDataIntegrityTask<>))
      {
        return true;
      }
      baseType = baseType.BaseType;
    }

    return false;
  }

  /// <summary>
  /// Uses the same walk as IsEntityDataIntegrityTask and returns the first matching base's type
  /// argument; for the Foo example above that is Attachment. The throw is reached only for a type
  /// that the check would reject.
  /// </summary>
  private static Type GetEntityTypeFromTask(Type taskType)
  {
    var baseType = taskType.BaseType;
    while (baseType != null)
    {
      if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(EntityDataIntegrityTask<>))
      {
        return baseType.GenericTypeArguments[0];
      }

      baseType = baseType.BaseType;
    }

    throw new InvalidOperationException($"Could not determine entity type for {taskType}");
  }

  /// <summary>
  /// The instance comes from the dependency resolver, so its constructor dependencies are supplied
  /// there. GetMethod needs a public ProcessAsync whose parameters are exactly
  /// (DataIntegrityRunContext, entityType); if none is found, discovery aborts with an exception.
  /// </summary>
  private void RegisterEntityTask(Type entityType, Type taskType)
  {
    if (!entityTaskRegistry.ContainsKey(entityType))
    {
      entityTaskRegistry[entityType] = [];
    }

    var taskInstance = dependencyResolver.Resolve(taskType);

    var processMethod = taskType.GetMethod(
      "ProcessAsync",
      [typeof(DataIntegrityRunContext), entityType]);

    if (processMethod == null)
    {
      throw new InvalidOperationException(
        $"Could not find ProcessAsync method on {taskType} for entity type {entityType}");
    }

    entityTaskRegistry[entityType].Add(taskInstance, processMethod);
  }

  /// <summary>
  /// Same lookup as RegisterEntityTask, but for the single-parameter ProcessAsync.
  /// </summary>
  private void RegisterBrainTask(Type taskType)
  {
    var taskInstance = dependencyResolver.Resolve(taskType);

    var processMethod = taskType.GetMethod(
      "ProcessAsync",
      [typeof(DataIntegrityRunContext)]);

    if (processMethod == null)
    {
      throw new InvalidOperationException($"Could not find ProcessAsync method on {taskType}");
    }

    brainTaskRegistry.Add(new(taskInstance, processMethod));
    logger.Debug(LogMessage.Create("Registered brain task " + taskType.Name));
  }

  /// <summary>
  /// Steps run in a fixed order: brain tasks, entity types, post-scan repairs, the eviction event,
  /// then the log. Each step sees the writes saved by the earlier ones. Item1 is the context's
  /// issue list itself. Item2 copies the messages HashSet, so identical messages appear only once.
  /// </summary>
  public async Task<Tuple<List<DataIntegrityIssue>, List<string>>> GoAsync(Guid clientId, ExtendedBrainInfo brain)
  {
    EnsureTasksDiscovered();

    IFileSystemEventProcessor fileSystemEventProcessor = dependencyResolver.Resolve<IFileSystemEventProcessor>();

    // Pause the file system to ensure the scan is able to read a consistent view of all the orm objects.
    using var handle = fileSystemEventProcessor.GetPauseHandle();

    var runContext = new DataIntegrityRunContext(clientId, brain, _backendPlatformInfo, undoRedoManager, eventBus);

    // One argument array is reused for every brain task, since each of their ProcessAsync methods
    // takes only the run context.
    var parameters = new object[] { runContext };

    foreach (var registration in brainTaskRegistry)
    {
      // Each brain task gets a fresh connection, exposed through the context only while it runs
      // and saved once it finishes. If the task throws, the save is skipped, finally still
      // disposes the connection, and the exception ends the scan.
      var conn = brainDataConnectionManager
        .GetConnection(runContext.AccessContext, nameof(GoAsync));

      try
      {
        await runContext.UseDataConnectionAsync(conn, async () =>
        {
          // Invoke returns object, so the result is cast to Task and awaited. A synchronous throw
          // inside the method arrives wrapped in TargetInvocationException.
          await (Task)registration.Item2.Invoke(registration.Item1, parameters);
        });

        await conn.SaveChangesAsync();
      }
      finally
      {
        if (conn is not null)
        {
          await conn.DisposeAsync();
        }
      }
    }

    // Entity types run one at a time in key order, so a repair made by one type's tasks is visible
    // to the counts and enumerations of later types.
    foreach (var entityType in entityTaskRegistry.Keys)
    {
      await ProcessEntityTypeAsync(runContext, entityType);
    }

    // The pending dictionary is keyed by the task type that queued the entities, not by entity
    // type.
    if (runContext.EntitiesPendingFurtherProcessing.Count > 0)
    {
      await PerformPostScanProcessingAsync(runContext);
    }

    if (runContext.Evictor.HasData())
    {
      // The returned task is not awaited, so GoAsync can return before event handlers finish.
      eventBus.FireDataChangedAsync(new DataChangedEventArgs(runContext.Evictor))
        .EnableExceptionLogging("DataIntegrityTaskRunner.Go");
    }

    // A scan that finds nothing writes no log file.
    if (runContext.Issues.Count > 0 || runContext.Messages.Count > 0)
    {
      await LogScanResultsAsync(runContext);
    }

    return new(runContext.Issues, [.. runContext.Messages]);
  }

  /// <summary>
  /// Registry keys are runtime Type values, so ProcessTypeAsync&lt;T&gt; is closed over entityType
  /// by reflection (Attachment gives ProcessTypeAsync&lt;Attachment&gt;). MakeGenericMethod throws
  /// if the type lacks a public parameterless constructor, as T requires.
  /// </summary>
  private async Task ProcessEntityTypeAsync(DataIntegrityRunContext runContext, Type entityType)
  {
    await (Task)typeof(DataIntegrityTaskRunner)
      .GetMethod(nameof(ProcessTypeAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
      .MakeGenericMethod(entityType)
      .Invoke(this, [runContext])!;
  }

  private async Task ProcessTypeAsync<T>(DataIntegrityRunContext runContext)
    where T : SyncEntityBase, new()
  {
    // Guard only; GoAsync passes registered keys alone.
    if (!entityTaskRegistry.ContainsKey(typeof(T)))
    {
      return;
    }

    // Each task for this type gets its own connection and a full pass over every entity. Tasks for
    // the same type run one after another.
    foreach (var registration in entityTaskRegistry[typeof(T)])
    {
      // Looked up by name on the runtime type, so it finds either the base no-op or an override.
      // It is called before each pass.
      var method = registration.Key.GetType().GetMethod("PrepareForRun");
      if (method is not null)
      {
        // Each data integrity task can define optional PrepareForRun.
        method.Invoke(registration.Key, null);
      }

      var conn = brainDataConnectionManager
        .GetConnection(runContext.AccessContext, nameof(ProcessTypeAsync));

      try
      {
        await runContext.UseDataConnectionAsync(conn, async () =>
        {
          // Note: We need to calculate the total count each time because a repair might be fixing entities of this type
          // causing the totalCount value to vary each time.

          var totalCount = await conn.CountAllInBrainAsync<T>();

          int current = 0;

          await foreach (var entity in conn.EnumerateAllInBrainAsync<T>())
          {
            var parameters = new object[] { runContext, entity };

            await (Task)registration.Value.Invoke(registration.Key, parameters);

            current = current + 1;

            // Every 1000th entity, progress is logged and pending changes saved, keeping each
            // unsaved batch to at most 1000 entities. For example, current 2000 with totalCount
            // 5000 logs "2,000 of 5,000 (40.00%)".
            if (current % 1000 == 0)
            {
              logger.Info(LogMessage.Create($"{registration.Key} for {typeof(T)}: {current:N0} of {totalCount:N0} ({current * 100.0 / totalCount:N2}%)"));
              await conn.SaveChangesAsync();
            }
          }

          logger.Info(LogMessage.Create($"{registration.Key} for {typeof(T)}: Complete"));
        });

        // Saves whatever remains after the last multiple of 1000 (e.g. the final 345 of 2345).
        await conn.SaveChangesAsync();
      }
      finally
      {
        if (conn is not null)
        {
          await conn.DisposeAsync();
        }
      }
    }

    logger.Info(LogMessage.Create($"All complete for {typeof(T)}"));
  }

  /// <summary>
  /// Each recognized key's entities are cast to Attachment, so queuing any other entity type there
  /// throws InvalidCastException. Unrecognized keys are only logged. The dictionary is cleared once
  /// all keys are processed.
  /// </summary>
  private async Task PerformPostScanProcessingAsync(DataIntegrityRunContext runContext)
  {
    foreach (var kvp in runContext.EntitiesPendingFurtherProcessing)
    {
      switch (kvp.Key)
      {
        case Type t when t == typeof(Tasks.MissingFileAttachmentDataIntegrityTask):
          // For local brains every queued attachment goes straight to resolution. For other brains
          // the server returns the ids it reports missing, and only those are deleted: if A, B and
          // C are queued and it returns [B], only B is removed. On a failed request nothing is
          // deleted, and one message reports how many attachments went unchecked.
          if (runContext.Brain.BrainStatus == BrainStatus.Local)
          {
            // For local brains, we rely on our local file system since we are NOT given stat access to other backends.
            foreach (var pp in kvp.Value)
            {
              await ResolveMissingFileAttachmentAsync(runContext, (Attachment)pp);
            }
          }
          else
          {
            var attachmentIds = kvp.Value.Select(e => ((Attachment)e).Id).ToList();
            // All of the key's ids are sent in a single request to the connector for the brain's
            // user.
            var resp = await (await clientLogic.GetServerLogicConnectorAsync(runContext.Brain.UserId))
              .GetMissingFileAttachmentsAsync(runContext.Brain.Id, attachmentIds);

            if (resp.IsSuccess())
            {
              // Resolve the attachments whose ids the server returned
              foreach (Attachment att in kvp.Value)
              {
                if (resp.Item.Contains(att.Id))
                {
                  await ResolveMissingFileAttachmentAsync(runContext, att);
                }
              }
            }
            else
            {
              logger.Error(LogMessage.Create("Failed to check file existence on server for attachments. Error: " + (resp.Errors.FirstOrDefault() ?? "Unknown error.")));
              runContext.Messages.Add(
                string.Format(Localization.GetText("DataIntegrity.MissingFileAttachmentCheckServerFailed"), kvp.Value.Count));
            }
          }
          break;
        // Each queued duplicate is resolved one by one, each on its own connection.
        case Type t when t == typeof(Tasks.DuplicateInternalFileAttachmentDataIntegrityTask):
          foreach (var duplicate in kvp.Value)
          {
            await ResolveDuplicateInternalFileAttachmentAsync(runContext, (Attachment)duplicate);
          }
          break;
        default:
          logger.Warn(LogMessage.Create($"Unhandled integrity type {kvp.Key} in data integrity post-scan processing"));
          break;
      }
    }

    runContext.EntitiesPendingFurtherProcessing.Clear();
  }

  /// <summary>
  /// Deletes the duplicate only if it still exists and another transferrable attachment on the same
  /// source shares its Location and Type. That keeper check stops the last copy from being removed.
  /// Because each call re-reads the database, if mutual duplicates A and B are both queued, A is
  /// deleted with B kept, and then B finds no keeper and is skipped.
  /// </summary>
  private async Task ResolveDuplicateInternalFileAttachmentAsync(
    DataIntegrityRunContext runContext,
    Attachment duplicate)
  {
    var conn = brainDataConnectionManager
      .GetConnection(runContext.Brain.AccessContext, nameof(ResolveDuplicateInternalFileAttachmentAsync));

    try
    {
      // Check if the attachment still exists before trying to delete it.
      // It might have been deleted as part of another integrity repair 
      if (await conn.GetAsync<Attachment>(duplicate.Id) == null)
      {
        return;
      }

      var atts = await conn.GetAllAttachmentsAsync(duplicate.SourceId);
      var keptAttachment = atts.FirstOrDefault(a =>
      a.Id != duplicate.Id
        && a.Location == duplicate.Location
        && a.Type == duplicate.Type
        && a.IsTransferrableFile);

      if (keptAttachment is null)
      {
        logger.Warn(LogMessage.Create($"Skipping deletion of attachment {duplicate.Name} (ID: {duplicate.Id}) - no keeper found"));
        return;
      }

      logger.Warn(LogMessage.Create($"Deleting duplicate attachment: {duplicate.Name} (ID: {duplicate.Id}), " +
        $"Location: {duplicate.Location}, keeping: {keptAttachment.Name} (ID: {keptAttachment.Id})"));

      // The delete and its tombstone are committed by the same SaveChangesAsync.
      await conn.DeleteAsync<Attachment>([duplicate.Id]);

      var tombstone = Tombstone.CreateNew(duplicate);
      await conn.InsertAsync<Tombstone>(tombstone);

      await conn.SaveChangesAsync();

      // The Evictor gathers the deleted id, a content refresh for the source, and the owning
      // thought or link. GoAsync publishes all of it in one event at the end.
      runContext.Evictor.WithDeletedAttachments(duplicate.Id)
        .WithContentRefresh(duplicate.SourceId, false);

      if (duplicate.SourceType == Attachment.EntityType.Thought)
      {
        runContext.Evictor.WithThoughts(duplicate.SourceId);
      }
      else if (duplicate.SourceType == Attachment.EntityType.Link)
      {
        runContext.Evictor.WithLinks(duplicate.SourceId);
      }

      runContext.Messages.Add(
        string.Format(
          Localization.GetText("DataIntegrity.DuplicateInternalFileAttachmentRemoved"),
          duplicate.Name, duplicate.Id, keptAttachment.Name, keptAttachment.Id, duplicate.Location));

    }
    finally
    {
      if (conn is not null)
      {
        await conn.DisposeAsync();
      }
    }
  }

  /// <summary>
  /// If the attachment still exists it is deleted; the duplicate search changes only which message
  /// is reported. The search looks in the attachment's local folder for a file whose size equals
  /// DataLength and whose last-write time equals FileModificationDateTime. It then looks for a
  /// transferrable attachment on the same source that resolves to that path.
  /// </summary>
  private async Task ResolveMissingFileAttachmentAsync(
    DataIntegrityRunContext runContext,
    Attachment attachment)
  {
    var conn = brainDataConnectionManager
      .GetConnection(runContext.Brain.AccessContext, nameof(ResolveMissingFileAttachmentAsync));

    try
    {
      // Check if the attachment still exists before trying to delete it.
      // It might have been deleted as part of another integrity repair (e.g., thought removed because
      // its content is missing AND the content has a missing file attachment)
      if (await conn.GetAsync<Attachment>(attachment.Id) == null)
      {
        return;
      }

      Attachment possibleDuplicateAtt = null;

      // Check for a possible duplicate.
      var brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(runContext.AccessContext);
      var attachmentsFolder = Path.GetDirectoryName(brainFilePathResolver.ResolveFullAttachmentLocation(attachment));
      if (attachmentsFolder is not null && Directory.Exists(attachmentsFolder))
      {
        var allFiles = Directory.GetFiles(attachmentsFolder);
        // Only the first matching file is used; any other file with the same size and time is
        // ignored.
        var possibleDuplicateFile = allFiles.FirstOrDefault(f =>
        new FileInfo(f).Length == attachment.DataLength &&
          new FileInfo(f).LastWriteTimeUtc == attachment.FileModificationDateTime);

        // Only contemplate finding a duplicate if one was found on disk.
        var similarAttachments = new List<Attachment>();
        if (possibleDuplicateFile != null)
        {
          similarAttachments = (await conn.GetAllAttachmentsAsync(attachment.SourceId))
            .Where(a => a.IsTransferrableFile).ToList();
        }

        // With no matching file, the list stays empty and possibleDuplicateAtt stays null. The
        // path match is plain string equality, so both paths must resolve to exactly the same
        // string.
        possibleDuplicateAtt = similarAttachments
          .FirstOrDefault(a => brainFilePathResolver.ResolveFullAttachmentLocation(a) == possibleDuplicateFile);
      }

      // Delete the entity and record a tombstone for it
      await conn.DeleteAsync<Attachment>([attachment.Id]);
      var tombstone = Tombstone.CreateNew(attachment);
      await conn.InsertAsync<Tombstone>(tombstone);

      await conn.SaveChangesAsync();

      runContext.Evictor.WithDeletedAttachments(attachment.Id)
      .WithContentRefresh(attachment.SourceId, false);

      if (attachment.SourceType == Attachment.EntityType.Thought)
      {
        runContext.Evictor.WithThoughts(attachment.SourceId);
      }
      else if (attachment.SourceType == Attachment.EntityType.Link)
      {
        runContext.Evictor.WithLinks(attachment.SourceId);
      }

      runContext.Messages.Add(possibleDuplicateAtt is null
        ? string.Format(Localization.GetText("DataIntegrity.MissingFileAttachmentResolved"), attachment.Name, attachment.Id)
        : string.Format(Localization.GetText("DataIntegrity.MissingFileAttachmentResolvedDuplicateFound"),
            attachment.Name, attachment.Id, possibleDuplicateAtt.Name, possibleDuplicateAtt.Id));
    }
    finally
    {
      if (conn is not null)
      {
        await conn.DisposeAsync();
      }
    }
  }

  /// <summary>
  /// Writes to a "Data Integrity Scan" folder inside the brain's attachments directory, naming the
  /// file by UTC time to the second. Two scans in the same second share a name, and the later write
  /// replaces the earlier one. Any failure is logged and swallowed, so the scan still returns its
  /// results. The relaxed encoder leaves non-ASCII text unescaped in the file.
  /// </summary>
  private async Task LogScanResultsAsync(DataIntegrityRunContext runContext)
  {
    try
    {
      var pathResolver = brainFilePathResolverFactory.CreateWithAccessContext(runContext.AccessContext);
      var attachmentsDir = pathResolver.ResolveAttachmentsDirectory(runContext.Brain.Id);
      var logDir = Path.Combine(attachmentsDir, "Data Integrity Scan");

      if (!Directory.Exists(logDir))
      {
        Directory.CreateDirectory(logDir);
      }

      var fileName = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss") + ".json";
      var logFilePath = Path.Combine(logDir, fileName);

      var logData = new
      {
        Timestamp = DateTime.UtcNow,
        BrainId = runContext.Brain.Id,
        BrainName = runContext.Brain.Name,
        Issues = runContext.Issues.ToList(),
        Messages = runContext.Messages.ToList()
      };

      var jsonOptions = new JsonSerializerOptions
      {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
      };

      var json = JsonSerializer.Serialize(logData, jsonOptions);
      await File.WriteAllTextAsync(logFilePath, json);

      logger.Debug(LogMessage.Create("Data integrity scan log written to: " + logFilePath));
    }
    catch (Exception ex)
    {
      logger.Error(LogMessage.Create("Failed to write data integrity scan log: " + ex.Message));
    }
  }

}
