/*
 * Names warnings an attachment operation can raise: overlong paths, missing files, truncated URLs.
 */
namespace WelreLio.Client
{
    public enum AttachmentOperationAlert
    {
        InternalPathExceedsMaximumLength,
        ExternalPathExceedsMaximumLength,
        FileNotFound,
        UrlWasTruncated
    }
}
