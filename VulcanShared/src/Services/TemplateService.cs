using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Models;

namespace VulcanShared.Services;

/// <summary>
/// Service for managing template files (user and system templates).
/// </summary>
public class TemplateService
{
    private readonly IFileTypeAccessor _fileTypeAccessor;
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;
    private readonly ILocalizer _localizer;
    private readonly ImageRequestManager _imageRequestManager;

    public TemplateService(IFileTypeAccessor fileTypeAccessor, ApplicationFilePathResolver applicationFilePathResolver, ILocalizer localizer, ImageRequestManager imageRequestManager)
    {
        _fileTypeAccessor = fileTypeAccessor;
        _applicationFilePathResolver = applicationFilePathResolver;
        _localizer = localizer;
        _imageRequestManager = imageRequestManager;
    }

    /// <summary>
    /// Gets all available templates (user templates + system templates).
    /// </summary>
    public List<FileTypeInfo> GetTemplates(bool includeHeaders = true)
    {
        var templates = new List<FileTypeInfo>();

        // Get user templates
        string userTemplatesPath = _applicationFilePathResolver.GetUserTemplatesPath();
        // Creating the folder first keeps the listing from throwing on the first run; this does
        // nothing if the folder already exists.
        Directory.CreateDirectory(userTemplatesPath);
        List<FileTypeInfo> userTemplates = GetUserTemplates(userTemplatesPath);

        if (userTemplates.Any())
        {
            if (includeHeaders)
            {
                // A header entry has a null extension and a null path, and only its description is
                // set.
                templates.Add(new FileTypeInfo(null, _localizer["AddFromTemplateDialog.TemplateUser"], null));
            }

            templates.AddRange(userTemplates);
            // An entry with every field null marks the separator between user and built-in
            // templates; consumers must handle these entries without a path.
            templates.Add(new FileTypeInfo(null, null, null)); // Separator
        }

        // Get system templates
        if (includeHeaders)
        {
            templates.Add(new FileTypeInfo(null, _localizer["AddFromTemplateDialog.TemplateSystem"], null));
        }

        List<FileTypeInfo>? systemTemplates = _fileTypeAccessor.GetKnownFileTypes();
        if (systemTemplates != null && systemTemplates.Any())
        {
            templates.AddRange(systemTemplates);
        }

        return templates;
    }

    /// <summary>
    /// Gets user templates from the user templates directory.
    /// </summary>
    public List<FileTypeInfo> GetUserTemplates(string userTemplatesPath)
    {
        var userTemplates = new List<FileTypeInfo>();

        foreach (string path in Directory.GetFileSystemEntries(userTemplatesPath))
        {
            string fileName = Path.GetFileName(path);
            // Names starting with a dot are skipped, which covers system metadata files.
            if (fileName.StartsWith("."))
            {
                continue; // Skip hidden files
            }

            string ext = Path.GetExtension(path);
            // Folders are listed too. For a folder, the extension is usually empty.
            userTemplates.Add(new FileTypeInfo(ext, fileName, path));
        }

        // User templates are sorted by file name, extension included.
        return userTemplates.OrderBy(t => t.Description).ToList();
    }

    /// <summary>
    /// Checks if user templates have changed since last check.
    /// Returns true if changed, false otherwise.
    /// </summary>
    public bool CheckUserTemplatesChanged(string userTemplatesPath, ref string lastChecksum)
    {
        try
        {
            var entries = Directory.GetFileSystemEntries(userTemplatesPath)
                .Select(path =>
                {
                    var info = new FileInfo(path);
                    // Each entry's path, last write time and size are joined into the signature,
                    // so any add, delete, rename, edit or resize changes it. Directories
                    // contribute a size of 0.
                    return $"{path}|{info.LastWriteTimeUtc.Ticks}|{(info.Exists ? info.Length : 0)}";
                })
                .OrderBy(s => s);

            var checksum = string.Join(";", entries);

            if (checksum != lastChecksum)
            {
                // The stored signature is updated only when a change is detected. On a read
                // failure it is left unchanged, so every later failure also reports a change.
                lastChecksum = checksum;
                return true;
            }
        }
        catch
        {
            // If we can't read the directory, assume it changed
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the user templates path.
    /// </summary>
    public string GetUserTemplatesPath()
    {
        return _applicationFilePathResolver.GetUserTemplatesPath();
    }

    /// <summary>
    /// Checks if a file type info represents a user template.
    /// </summary>
    public bool IsUserTemplate(FileTypeInfo template)
    {
        // This is a plain prefix test on the path, so a path in a sibling folder whose name starts
        // with the same text also matches.
        return template.TemplatePath != null &&
               template.TemplatePath.StartsWith(_applicationFilePathResolver.GetUserTemplatesPath());
    }

    /// <summary>
    /// Gets a display-friendly name for a template (removes extension for user templates).
    /// </summary>
    public string GetTemplateDisplayName(FileTypeInfo template)
    {
        // User template descriptions are file names, so the extension is stripped; built-in
        // descriptions are shown as they are.
        return IsUserTemplate(template) ? Path.GetFileNameWithoutExtension(template.Description ?? "Template") : (template.Description ?? "Template");
    }

    /// <summary>
    /// Gets the default file name for a template.
    /// </summary>
    public string GetDefaultFileName(FileTypeInfo template, string baseFileName, bool includeTemplateName)
    {
        if (includeTemplateName && IsUserTemplate(template))
        {
            string templateName = Path.GetFileNameWithoutExtension(template.Description ?? "Template");
            // For example, the base "Notes" with the template "Meeting.docx" gives "Notes,
            // Meeting".
            return baseFileName + ", " + templateName;
        }

        return baseFileName;
    }

    /// <summary>
    /// Gets the icon path for a template.
    /// If the template file exists, uses its actual icon (preserving modified thumbnails).
    /// Falls back to extension-based icon if file doesn't exist.
    /// </summary>
    public string GetIconPath(FileTypeInfo template)
    {
        // If template file exists, use its actual icon (preserves modified thumbnails)
        if (template.TemplatePath != null && File.Exists(template.TemplatePath))
        {
            return AttachmentControl.GetImageIconPath(new Attachment
            {
                Name = Path.GetFileName(template.TemplatePath),
                Location = template.TemplatePath,
                Type = AttachmentType.InternalFile
            }, _imageRequestManager);
        }

        // Fallback: use extension-based icon for template types without actual files (Folder, Text, Rich, Markdown)
        if (!string.IsNullOrEmpty(template.Extension))
        {
            return AttachmentControl.GetImageIconPath(new Attachment
            {
                Name = $"template{template.Extension}",
                Location = $"template{template.Extension}",
                Type = AttachmentType.InternalFile
            }, _imageRequestManager);
        }

        // Final fallback: generic file icon
        return "/images/icons/file.svg";
    }

    /// <summary>
    /// Gets a safe file name by filtering illegal characters.
    /// </summary>
    public static string GetSafeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            // Empty or blank input would leave no usable file name.
            return "NewFile"; // Shouldn't happen, but fallback
        }

        return Utils.FilterIllegalFilenameCharacters(fileName);
    }

    /// <summary>
    /// Creates a template file by copying from template path or creating empty file.
    /// Throws exception on error.
    /// </summary>
    public void CreateTemplateFile(FileTypeInfo template, string targetPath)
    {
        if (template.TemplatePath != null)
        {
            // If the path exists neither as a file nor as a folder, nothing is created and no
            // error is raised.
            if (File.Exists(template.TemplatePath))
            {
                // File template - copy it
                File.Copy(template.TemplatePath, targetPath, true);
            }
            else if (Directory.Exists(template.TemplatePath))
            {
                // Folder template - copy it
                Utils.CopyDirectory(template.TemplatePath, targetPath, true, true);
            }
        }
        else
        {
            // No template path - create empty file
            File.Create(targetPath).Dispose();
        }
    }

    /// <summary>
    /// Opens the templates folder in file explorer.
    /// </summary>
    public async Task OpenTemplatesFolderAsync(IFileOpener fileOpener)
    {
        string userTemplatesPath = GetUserTemplatesPath();
        Directory.CreateDirectory(userTemplatesPath);
        await fileOpener.OpenFileAsync(userTemplatesPath);
    }
}
