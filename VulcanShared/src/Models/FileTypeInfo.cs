/*
 * Holds a file extension, a description and an optional template path, which stays null when the
 * constructor is not given one.
 */
namespace VulcanShared.Models;

public class FileTypeInfo
{
    public string Extension { get; set; }
    public string Description { get; set; }
    public string TemplatePath { get; set; }
        
    public FileTypeInfo(string extension, string description, string templatePath = null)
    {
        Extension = extension;
        Description = description;
        TemplatePath = templatePath;
    }
}
