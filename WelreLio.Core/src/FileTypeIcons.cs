/*
 * Maps a file path or bare extension to a relative icon image path. GetRelativeIconPath first
 * sorts out folders and empty input from the file system, then hands the lowercased extension to
 * GetRelativeIconPathFromExtension, whose switch groups extensions by kind. Any unmatched input
 * ends at the default icon.
 */
using System.IO;

namespace WelreLio.Core
{
    public static class FileTypeIcons
    {
        /// <summary>
        /// Hits the file system through Directory.Exists and File.Exists, so the result for the
        /// same name can change as files appear or vanish.
        /// </summary>
        public static string GetRelativeIconPath(string fileName)
        {
            // Checked before anything else, so an existing directory gets the folder icon even if
            // its name has a dot, as in "photos.2020".
            if (Directory.Exists(fileName))
                return "mimetypes/folder.png";

            // Null or empty names get the default icon rather than reaching Path.GetExtension.
            if (String.IsNullOrEmpty(fileName))
                return "custom/default.png";

            // GetExtension keeps the leading dot and ToLower makes matching case-insensitive, so
            // "Report.PDF" yields ".pdf" and then the pdf icon.
            string extension = Path.GetExtension(fileName).ToLower();
            // A name with no extension that is not an existing file is treated as a folder, for
            // example a directory path that does not exist yet. An existing extensionless file
            // passes "" on and gets the default icon.
            if (!File.Exists(fileName) && extension == "")
                return "mimetypes/folder.png";

            return GetRelativeIconPathFromExtension(extension);
        }

        /// <summary>
        /// Gets the relative path to the icon for an extension.
        /// </summary>
        public static string GetRelativeIconPathFromExtension(string extension)
        {
            // Strips one leading dot, so ".pdf" and "pdf" behave the same. The length check keeps
            // an empty string from being indexed.
            if (extension.Length >= 1 && extension[0] == '.')
                extension = extension.Substring(1); // Removes '.'

            // Matching here is exact and case-sensitive, so direct callers must pass lowercase
            // text: "PDF" falls through to the default icon, while "pdf" does not.
            switch (extension)
            {
                // "folder" works as a pseudo-extension that lets callers ask for the folder icon
                // directly.
                case "folder":
                    return "mimetypes/folder.png";

                //Level 1a - Single Icon types
                case "eml": // electronic mime
                case "pst": // outlook personal storage messaging
                    return "apps/internet-mail.png";
                case "mdb": // Access database
                case "db":  // SQLite 
                case "mdbx": // BrainDb 1.0;
                case "odb": // Open data format
                    return "apps/system-file-manager.png";

                //Level 1b - MutliIcon types
                case "bat":
                case "cmd":
                    return "apps/utilities-terminal.png";
                case "doc":
                case "docx":
                    return "custom/doc.png";
                case "pdf":
                    return "custom/pdf.png";
                case "ppt":
                case "pot":
                case "pptx":
                case "pps":
                    return "custom/ppt.png";
                case "xls":
                case "xlsx":
                    return "custom/xls.png";


                //Level 2 -- Meta-Generic Types
                case "exe":
                case "sh":
                case "so":
                    return "mimetypes/application-x-executable.png";

                case "ogg":
                case "mp3":
                case "wav":
                    return "mimetypes/audio-x-generic.png";

                case "bmp":
                case "gif":
                case "jpg":
                case "jpeg":
                case "png":
                case "psd":
                case "tif":
                case "tiff":
                    return "mimetypes/image-x-generic.png";

                case "jar":
                case "zip":
                case "tgz":
                case "gz":
                case "sit":
                case "arc":
                case "lzh":
                case "rar":
                    return "mimetypes/package-x-generic.png";

                case "htm":
                case "html":
                case "url":
                    return "mimetypes/text-html.png";

                case "txt":
                case "properties":
                case "textx":
                case "me":
                case "log":
                case "ascii":
                    return "mimetypes/text-x-generic.png";

                case "c":
                case "cpp":
                case "h":
                case "cs":
                case "java":
                case "class":
                case "js":
                    return "mimetypes/text-x-script.png";

                case "avi":
                case "qt":
                case "mov":
                case "mp4":
                case "flv":
                    return "mimetypes/video-x-generic.png";

                case "cal":
                case "ical":
                    return "mimetypes/x-office-calendar.png";

                case "wpd":
                case "ami":
                case "odt":
                case "kno":
                case "pages":
                    return "mimetypes/x-office-document.png";

                case "ai":
                case "ps":
                case "eps":
                case "svg":
                case "vsd":
                case "mmp":
                case "odg":
                    return "mimetypes/x-office-drawing.png";

                case "odp":
                case "key":
                case "keynote":
                    return "mimetypes/x-office-presentation.png";

                case "123":
                case "calc":
                case "ods":
                case "xlc":
                case "odf":
                case "numbers":
                    return "mimetypes/x-office-spreadsheet.png";
            }
            // Reached by every extension that no case lists, including "".
            return "custom/default.png";
        }
    }
}
