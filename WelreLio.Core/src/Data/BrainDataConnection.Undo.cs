using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;

namespace WelreLio.Core.Data;

public sealed partial class BrainDataConnection
{
    /// <summary>
    /// Applies a recorded data command: the entity is written (inserted, or updated when its row
    /// is there) or its row removed. Written on <see cref="SaveChangesAsync"/>.
    /// </summary>
    internal async Task HandleUndoRedoCommandAsync(UndoRedoCommand command)
    {
        var entity = (SyncEntityBase)JsonConvert.DeserializeObject(command.Data, command.Type)!;
        var existing = await ctx.FindAsync(command.Type, entity.Id);
        if (existing != null)
            ctx.Entry(existing).State = EntityState.Detached;

        switch (command.CommandType)
        {
            case UndoRedoCommandType.Insert:
            case UndoRedoCommandType.Update:
                if (existing != null)
                    ctx.Update(entity);
                else
                    await ctx.AddAsync(entity);
                break;
            case UndoRedoCommandType.Delete:
                if (existing != null)
                    ctx.Remove(entity);
                break;
        }
    }
}
