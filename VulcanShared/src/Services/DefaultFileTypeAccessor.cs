/*
 * Supplies the default list of known file types: .txt text and .md Markdown.
 */
using VulcanShared.Models;

namespace VulcanShared.Services;

public class DefaultFileTypeAccessor : IFileTypeAccessor
{
    public virtual List<FileTypeInfo> GetKnownFileTypes()
    {
        return new List<FileTypeInfo>
        {
            new(".txt", "Text Document"),
            new(".md", "Markdown Document")
        };
    }
}
