using VulcanShared.Models;

namespace VulcanShared.Services;

/// <summary>
/// Interface for accessing file type configurations
/// </summary>
public interface IFileTypeAccessor
{
    /// <summary>
    /// Get all known file types from deku configuration
    /// </summary>
    List<FileTypeInfo> GetKnownFileTypes();
}
