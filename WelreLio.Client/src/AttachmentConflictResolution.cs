/*
 * Lists the ways to handle an attachment conflict, including asking the user.
 */
namespace WelreLio.Client
{
    public enum AttachmentConflictResolution
    {
        AskUser,
        Replace,
        KeepBoth,
        Skip
    }
}
