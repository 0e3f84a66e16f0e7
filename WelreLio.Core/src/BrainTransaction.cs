/*
 * Wraps one brain data connection for a single unit of work, with an Evictor that gathers what
 * changed and an optional undo/redo action. CommitAsync saves the connection's changes, registers
 * the undo action for client environments, and then raises data-changed and brain-list events from
 * the Evictor. Disposing without a commit goes through Rollback, which logs and sets a flag.
 * Disposal then releases the connection in either case.
 */
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

public class BrainTransaction : IDisposable, IAsyncDisposable
{
    private readonly EnvironmentType environmentType;
    private readonly UndoRedoManager undoRedo;
    private readonly EventBus eventBus;
    public readonly HashSet<string> PathsToIgnoreInAsdv = [];
    public readonly HashSet<Guid> CreatedThoughtIds = [];

    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.BrainTransaction");

    private bool commited;
    private bool rolledback;

    public Guid BrainId => AccessContext.BrainId;
    public BrainDataConnection Conn { get; }
    public UndoRedoAction? UndoRedoAction { get; private set; }
    public Evictor Evictor { get; private set; }
    public AccessContext AccessContext { get; private set; }

    public BrainTransaction(EnvironmentType environmentType, AccessContext accessContext, UndoRedoManager undoRedo, DataChangeReason reason, BrainDataConnection brainDataConnection, EventBus eventBus)
    {
        this.environmentType = environmentType;
        AccessContext = accessContext;
        this.undoRedo = undoRedo;
        Evictor = Evictor.Create(accessContext.BrainId, accessContext.UserId, reason);
        Conn = brainDataConnection;
        this.eventBus = eventBus;
    }
    
    public void InitUndoRedo(string localizationId, params string[] args)
    {
        // Only the first call creates the action, so later calls keep the first name and
        // arguments; use RenameUndoRedoAction to change them.
        if (UndoRedoAction == null)
        {
            UndoRedoAction = new UndoRedoAction(localizationId, args);
        }
    }

    public void RenameUndoRedoAction(string localizationId, params string[] args)
    {
        // Call this only after InitUndoRedo, because UndoRedoAction is used here without a null
        // check.
        UndoRedoAction.RenameAction(localizationId, args);
    }

    public void ClearUndoRedoAction()
    {
        // With the action cleared, CommitAsync registers nothing with the undo/redo manager.
        UndoRedoAction = null;
    }

    public void NotifyBrainModified()
    {
        undoRedo.SetBrainLastUpdated(AccessContext);
    }

    public async Task CommitAsync()
    {
        if (commited)
        {
            throw new InvalidOperationException("Cannot commit a Brain transaction that has already been committed.");
        }
        
        // The flag is set before the save, so if SaveChangesAsync throws, the transaction still
        // counts as committed: a second CommitAsync throws and disposal skips Rollback.
        commited = true;
        
        await Conn.SaveChangesAsync();
        
        // The undo action is registered only after the save completes, and only for the three
        // client environment types.
        if (UndoRedoAction != null && environmentType is EnvironmentType.LegacyClient or EnvironmentType.VulcanClient or EnvironmentType.DekuClient)
        {
            undoRedo.Add(AccessContext, UndoRedoAction);
        }

        // Each flag below raises its own brains-list event, in the order rename, visibility, icon.
        // A rename plus an icon change therefore sends two events.
        if (Evictor.HasData())
        {
            await eventBus.FireDataChangedAsync(new DataChangedEventArgs(Evictor));
            
            if (Evictor.NeedsTabNameRefresh)
            {
                await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(AccessContext.UserId, Evictor.BrainId, BrainChangeType.Renamed, BrainState.Unknown));
            }
            
            if (Evictor.VisibilityChanged)
            {
                await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(AccessContext.UserId, Evictor.BrainId, BrainChangeType.VisibilityChanged, BrainState.Unknown));
            }
            
            if (Evictor.NeedsIconRefresh)
            {
                await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(AccessContext.UserId, Evictor.BrainId, BrainChangeType.IconNeedsUpdate, BrainState.Unknown));
            }
        }
    }

    private void Rollback()
    {
        // This debug line is written before the flag check, so every call logs, including repeated
        // ones.
        logger.Debug(LogMessage.Create($"Rolling back BrainTransaction - {Evictor.Reason}. Stack:\n{Environment.StackTrace}"));

        if (rolledback)
        {
            logger.Warn(LogMessage.Create($"Cannot Rollback, already rolled back!"));
            return;
        }
        
        rolledback = true;
    }

    public void Dispose()
    {
        if (!commited)
        {
            Rollback();
        }

        // The connection is disposed whether or not the transaction was committed.
        Conn.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (!commited)
        {
            Rollback();
        }

        await Conn.DisposeAsync();
    }
}
