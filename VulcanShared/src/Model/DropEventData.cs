using Microsoft.AspNetCore.Components.Forms;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VulcanShared.Model;

/// <summary>
/// Data structure for file drop events from JavaScript
/// </summary>
public class DropEventData
{
    /// <summary>
    /// List of browser files that were dropped
    /// </summary>
    public IReadOnlyList<IBrowserFile> Files { get; init; } = Array.Empty<IBrowserFile>();

    /// <summary>
    /// Text content that was dropped (if any)
    /// </summary>
    public string TextData { get; init; } = "";

    /// <summary>
    /// JSON string containing file path information
    /// </summary>
    public string FilePathsJson { get; init; } = "[]";
    
    /// <summary>
    /// Drop zone identifier (e.g., "notesEditor", "entityDetailsPage")
    /// </summary>
    public string Zone { get; init; } = "";
    
    /// <summary>
    /// Parse file paths from JSON string
    /// </summary>
    public DropFileInfo[] GetFileInfos()
    {
        // Malformed or "null" JSON yields an empty array rather than throwing, so callers treat
        // bad path data as "no info", and SeparateFilesBySource then returns two empty lists.
        try
        {
            return JsonSerializer.Deserialize<DropFileInfo[]>(FilePathsJson) ?? Array.Empty<DropFileInfo>();
        }
        catch
        {
            return Array.Empty<DropFileInfo>();
        }
    }
    
    /// <summary>
    /// Separate files into those from folders and individual file drops
    /// </summary>
    public (List<(IBrowserFile file, DropFileInfo info)> FromFolder, List<IBrowserFile> FromFiles) SeparateFilesBySource()
    {
        var fileInfos = GetFileInfos();
        var fromFolder = new List<(IBrowserFile, DropFileInfo)>();
        var fromFiles = new List<IBrowserFile>();
        
        // Files and fileInfos are paired by index, so both must list drops in the same order. A
        // length mismatch silently drops the extras, e.g. 3 files with 2 infos yields only 2
        // pairs.
        for (int i = 0; i < Files.Count && i < fileInfos.Length; i++)
        {
            var file = Files[i];
            var info = fileInfos[i];
            
            // Only folder drops keep their DropFileInfo, since single-file drops carry no relative
            // path worth passing on.
            if (info.IsFromFolder)
                {
                    fromFolder.Add((file, info));
                }
            else
            {
                fromFiles.Add(file);
            }
        }
        
        return (fromFolder, fromFiles);
    }
}

/// <summary>
/// Information about a dropped file including its path and source type
/// </summary>
public class DropFileInfo
{
    /// <summary>
    /// File name
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    
    /// <summary>
    /// File size in bytes
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
    
    /// <summary>
    /// Last modified timestamp
    /// </summary>
    [JsonPropertyName("lastModified")]
    public long LastModified { get; set; }
    
    /// <summary>
    /// Relative path of the file (empty for individual file drops)
    /// </summary>
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = "";
    
    /// <summary>
    /// True if this file came from a folder drop
    /// </summary>
    [JsonPropertyName("isFromFolder")]
    public bool IsFromFolder { get; set; }
}
