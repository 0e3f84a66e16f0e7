/*
 * Kinds of undo/redo command, with explicit values 0 to 6. Insert, Update and Delete come first.
 * Then come attachment moves to trash or to a path, each followed by its restore.
 */
using System.Reflection;

namespace WelreLio.Core.Model
{
    public enum UndoRedoCommandType
    {
        [Obfuscation(Exclude=true)]
        Insert = 0,

        [Obfuscation(Exclude=true)]
        Update = 1,

        [Obfuscation(Exclude=true)]
        Delete = 2,

        [Obfuscation(Exclude=true)]
        MoveAttachmentToTrash = 3,

        [Obfuscation(Exclude=true)]
        RestoreAttachmentFromTrash = 4,

        [Obfuscation(Exclude=true)]
        MoveAttachmentToPath = 5,

        [Obfuscation(Exclude=true)]
        RestoreAttachmentFromPath = 6
    }
}
