/*
 * Carries an entity id and two flags, IsForUndo and IsForRedo, that start true. Each narrowing
 * method clears the opposite flag and returns the same instance.
 */
using System;

namespace WelreLio.Core.Request;

public class EntityUpdateRequest
{
    public Guid EntityId { get; private set; }

    public bool IsForUndo { get; private set; }

    public bool IsForRedo { get; private set; }

    public EntityUpdateRequest(Guid entityId)
    {
        EntityId = entityId;
        IsForUndo = true;
        IsForRedo = true;
    }

    protected EntityUpdateRequest ForUndoOnly()
    {
        IsForRedo = false;
        return this;
    }

    protected EntityUpdateRequest ForRedoOnly()
    {
        IsForUndo = false;
        return this;
    }
}
