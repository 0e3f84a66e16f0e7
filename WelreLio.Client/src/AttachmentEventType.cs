/*
 * Names the three kinds of change reported for an attachment.
 */
namespace WelreLio.Client
{
    public enum AttachmentEventType
    {
        Created,
        Deleted,
        Modified
    }
}
