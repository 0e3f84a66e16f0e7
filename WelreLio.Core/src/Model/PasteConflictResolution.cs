/*
 * Result for a pasted item that clashes with an existing one; NoConflict is 0.
 */
namespace WelreLio.Core.Model
{
    public enum PasteConflictResolution
    {
        NoConflict,
        Overwrite,
        CreateCopy,
        Skip
    }
}
