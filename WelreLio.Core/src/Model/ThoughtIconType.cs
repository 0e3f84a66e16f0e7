/*
 * Kind of icon a thought shows, NoIcon 1 through FolderIcon 10; the default 0 names none.
 */
namespace WelreLio.Core.Model
{
    public enum ThoughtIconType
    {
        NoIcon = 1,
        OtherAttachment,
        Favicon,
        FileType,
        UrlIcon,
        MultiIcon,
        IconAttachment,
        TagIcon,
        MailIcon,
        FolderIcon
    }
}
