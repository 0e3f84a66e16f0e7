/*
 * Holds the state that one scan shares across all of its tasks. This covers the brain and its
 * access context, the issues and messages that tasks report, entities queued for the runner's
 * second pass, and an Evictor that gathers changed data for one notification at the end. The
 * runner sets DataConnection and BrainTransaction around each task.
 */
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;

namespace WelreLio.Client.DataIntegrity;

public sealed class DataIntegrityRunContext
{
  private BackendPlatformInfo _backendPlatformInfo;

  private UndoRedoManager undoRedoManager;

  private readonly EventBus eventBus;

  /// <summary>
  /// Gets the access context from welrelio.
  /// </summary>
  public AccessContext AccessContext => Brain.AccessContext;

  public Guid ClientId { get; }

  public ExtendedBrainInfo Brain { get; }

  public List<DataIntegrityIssue> Issues { get; } = [];

  /// <summary>A collection of strings containing additional messages.</summary>
  public HashSet<string> Messages { get; } = [];

  public BrainDataConnection DataConnection { get; private set; }

  public BrainTransaction BrainTransaction { get; private set; }

  public Evictor Evictor { get; }

  /// <summary>
  /// Entities held over after the first pass, to be processed in a second pass.
  /// </summary>
  public Dictionary<Type, List<SyncEntityBase>> EntitiesPendingFurtherProcessing { get; } = [];

  public DataIntegrityRunContext(
    Guid clientId,
    ExtendedBrainInfo brain,
    BackendPlatformInfo backendPlatformInfo,
    UndoRedoManager undoRedoManager,
    EventBus eventBus)
  {
    ClientId = clientId;
    Brain = brain;
    _backendPlatformInfo = backendPlatformInfo;
    this.undoRedoManager = undoRedoManager;
    this.eventBus = eventBus;
    Evictor = Evictor.Create(brain.Id, brain.UserId);
  }

  private void SetDataConnection(BrainDataConnection conn)
  {
    DataConnection = conn;
    // A new BrainTransaction is built over each connection from the stored platform, undo/redo and
    // event-bus services, with DataChangeReason.Unspecified. A null connection clears both
    // properties.
    BrainTransaction = conn is not null
      ? new(_backendPlatformInfo.EnvironmentType, Brain.AccessContext, undoRedoManager, DataChangeReason.Unspecified, conn, eventBus)
      : null;
  }

  /// <summary>
  /// Sets the connection before awaiting func and clears it afterwards. Tasks should use
  /// DataConnection and BrainTransaction inside ProcessAsync and not keep references to them.
  /// </summary>
  internal async Task UseDataConnectionAsync(BrainDataConnection conn, Func<Task> func)
  {
    SetDataConnection(conn);
    await func();
    SetDataConnection(null);
  }
}
