/*
 * Records one undoable user step as two ordered lists of commands: one list to undo the step and
 * one to redo it. Each command holds a JSON snapshot of a sync entity, the entity's type and
 * optional extra data. Callers build an action, add snapshots through the generic Add methods, and
 * may fold later actions into it with Merge. Internal code reads the lists back through the
 * enumerables and can replace the redo list as a whole. Each command keeps a reference to the
 * action that created it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreLio.Core.Model;

namespace WelreLio.Core.Undo
{
  public sealed class UndoRedoAction
  {
    public Guid Id { get; }
    public string ActionName { get; set; }
    public string LocalizationId { get; }
    public DateTime CreatedAt { get; set; }

    private readonly List<UndoRedoCommand> undoCommands = new List<UndoRedoCommand>();
    private readonly List<UndoRedoCommand> redoCommands = new List<UndoRedoCommand>();
    /// <summary>
    /// Yields the items one at a time instead of returning the list, so callers get only an
    /// enumerator and cannot cast it back to change the list.
    /// </summary>
    internal IEnumerable<UndoRedoCommand> UndoCommands
    {
      get
      {
        foreach (UndoRedoCommand command in undoCommands) yield return command;
      }
    }
    internal IEnumerable<UndoRedoCommand> RedoCommands
    {
      get
      {
        foreach (UndoRedoCommand command in redoCommands) yield return command;
      }
    }

    public UndoRedoResult Result { get; }

    public UndoRedoAction(string localizationId, params string[] args)
    {
      Id = Guid.NewGuid();
      Result = new UndoRedoResult();
      ActionName = Localization.GetText(localizationId, args);
      LocalizationId = localizationId;
      CreatedAt = DateTime.UtcNow;
    }
    /// <summary>
    /// Updates only ActionName; LocalizationId keeps the value given to the constructor, so after a
    /// rename the two can disagree.
    /// </summary>
    public void RenameAction(string localizationId, params string[] args)
    {
      this.ActionName = Localization.GetText(localizationId, args);
    }

    /// <summary>
    /// The entity is serialized at the moment of the call, so later changes to the object do not
    /// reach the stored command. Commands are kept in the order they were added.
    /// </summary>
    public void AddUndoCommand<T>(T entity, UndoRedoCommandType commandType) where T : SyncEntityBase
    {
      undoCommands.Add(UndoRedoCommand.FromObject<T>(this, entity, commandType));
    }
    public void AddUndoCommand<T>(T entity, UndoRedoCommandType commandType, object extraData) where T : SyncEntityBase
    {
      undoCommands.Add(UndoRedoCommand.FromObject<T>(this, entity, commandType, extraData));
    }
    public void AddRedoCommand<T>(T entity, UndoRedoCommandType commandType) where T : SyncEntityBase
    {
      redoCommands.Add(UndoRedoCommand.FromObject<T>(this, entity, commandType));
    }
    public void AddRedoCommand<T>(T entity, UndoRedoCommandType commandType, object extraData) where T : SyncEntityBase
    {
      redoCommands.Add(UndoRedoCommand.FromObject<T>(this, entity, commandType, extraData));
    }
    /// <summary>
    /// Appends the other action's commands after this action's own. The moved commands still refer
    /// to the other action as their Action.
    /// </summary>
    public void Merge(UndoRedoAction otherAction)
    {
      undoCommands.AddRange(otherAction.UndoCommands);
      redoCommands.AddRange(otherAction.RedoCommands);
      Result.Merge(otherAction.Result);
    }
    /// <summary>
    /// Clears the list before adding, so newCommands must not be a lazy view over this action's own
    /// redo list, or it would enumerate as empty.
    /// </summary>
    internal void ReplaceRedoCommands(IEnumerable<UndoRedoCommand> newCommands)
    {
      redoCommands.Clear();
      redoCommands.AddRange(newCommands);
    }
  }
  internal sealed class UndoRedoCommand
  {
    /// <summary>
    /// A command type found in neither array reports false for both IsDataOperation and
    /// IsFileOperation.
    /// </summary>
    private static readonly UndoRedoCommandType[] DATA_OPERATION_TYPES = new UndoRedoCommandType[] { UndoRedoCommandType.Insert, UndoRedoCommandType.Update, UndoRedoCommandType.Delete };
    private static readonly UndoRedoCommandType[] FILE_OPERATION_TYPES = new UndoRedoCommandType[] { UndoRedoCommandType.RestoreAttachmentFromTrash, UndoRedoCommandType.MoveAttachmentToTrash, UndoRedoCommandType.MoveAttachmentToPath, UndoRedoCommandType.RestoreAttachmentFromPath };
    public bool IsDataOperation
    {
      get { return DATA_OPERATION_TYPES.Contains(CommandType); }
    }
    public bool IsFileOperation
    {
      get { return FILE_OPERATION_TYPES.Contains(CommandType); }
    }

    public UndoRedoAction Action { get; }
    public UndoRedoCommandType CommandType { get; }
    public string Data { get; }
    public Type Type { get; }
    public object ExtraData { get; }

    private UndoRedoCommand(UndoRedoAction action, UndoRedoCommandType commandType, string data, Type type, object extraData)
    {
      Action = action;
      CommandType = commandType;
      Data = data;
      Type = type;
      ExtraData = extraData;
    }
    /// <summary>
    /// typeof(T) is the compile-time type argument, not the runtime type of item, so a call
    /// inferred as a base type records the base type in Type.
    /// </summary>
    public static UndoRedoCommand FromObject<T>(UndoRedoAction action, T item, UndoRedoCommandType type) where T : SyncEntityBase
    {
      var serialized = JsonConvert.SerializeObject(item);
      return new UndoRedoCommand(action, type, serialized, typeof(T), null);
    }
    public static UndoRedoCommand FromObject<T>(UndoRedoAction action, T item, UndoRedoCommandType type, object extraData) where T : SyncEntityBase
    {
      var serialized = JsonConvert.SerializeObject(item);
      return new UndoRedoCommand(action, type, serialized, typeof(T), extraData);
    }

    /// <summary>
    /// Returns false when ExtraData is null or not a T; otherwise it compares with T's Equals. For
    /// example, a boxed int 5 matches HasExtraData(5) but not HasExtraData(5L).
    /// </summary>
    public bool HasExtraData<T>(T value)
    {
      return (ExtraData is T actualValue) && actualValue.Equals(value);
    }
  }
}
