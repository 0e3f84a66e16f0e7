namespace WelreLio.Core.Model;

public static class AttachmentHelper
{
    public static AttachmentType[] GetAllAttachmentTypes() => Enum.GetValues<AttachmentType>();
}
