/*
 * Ways an attachment can be displayed; None is the zero default.
 */
namespace VulcanShared.Model;

public enum AttachmentDisplayType
{
    None,
    Icon,
    Image,
    Pdf,
    Folder,
    ExternalAttachment,
    ExternalUrl,
    Text
}
