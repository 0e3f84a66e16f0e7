using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core
{
  public static class AttachmentPreviewHelper
  {
    public enum PreviewAction
    {
      None,
      Browser,
      Keza,
      Pdf,
      VideoService,
      Media,
      Image,
      EncryptedFile,
      CalendarEvent,
      Text,
      MissingFile,
    }

    /// <summary>
    /// On Deku mobile only image extensions count. Text, html and pdf are excluded there.
    /// </summary>
    public static bool IsDisplayableInBrowser( string filePath, bool checkIfExists = true, bool isDekuMobile = false, bool ignoreEncrypted = false )
    {
      if( checkIfExists && !File.Exists( filePath ) )
        return false;

      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = filePath;
      // When ignoreEncrypted is set, "a.png.brenc" is judged as "a.png".
      if( ignoreEncrypted && fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );

      string ext = Path.GetExtension( fileNameToCheck );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        // Matching is case-insensitive because the sets hold lowercase entries.
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.

        return ( !isDekuMobile && ( ExtensionsExcludingImagesToShowInBrowser.Contains( ext ) || ExtensionsToShowAsText.Contains( ext ) ) ) || ExtensionsForImagesToShowInBrowser.Contains( ext );
      }

      return false;
    }

    public static bool IsDisplayableAsText( string filePath, bool checkIfExists = true )
    {
      if( checkIfExists && !File.Exists( filePath ) )
        return false;

      string ext = Path.GetExtension( filePath );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.
        return ExtensionsToShowAsText.Contains( ext );
      }

      return false;
    }

    public static bool IsDisplayableInKeza( string filePath, bool checkIfExists = true )
    {
      if( checkIfExists && !File.Exists( filePath ) )
        return false;

      string ext = Path.GetExtension( filePath );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.
        return ExtensionsToShowInKeza.Contains( ext );
      }

      return false;
    }

    public static bool UrlLooksLikePdf( string url )
    {
      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = url;
      if( fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );
      // Only the end of the whole string is checked, so a URL with a query after ".pdf" does not
      // match.
      return fileNameToCheck.EndsWith( ".pdf", StringComparison.InvariantCultureIgnoreCase );
    }

    public static bool UrlLooksLikeHtml( string url )
    {
      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = url;
      if( fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );
      return fileNameToCheck.EndsWith( ".html", StringComparison.InvariantCultureIgnoreCase ) || fileNameToCheck.EndsWith( ".htm", StringComparison.InvariantCultureIgnoreCase );
    }

    public static bool UrlLooksLikeVideoService( string url )
    {
      string domain = Utils.GetDomain( url );
      return domain == "vimeo.com" || domain == "www.youtube.com" || domain == "youtu.be";
    }

    public static bool UrlOrPathLooksLikeImage( string urlOrPath )
    {
      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = urlOrPath;
      if( fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );

      string ext = Path.GetExtension( fileNameToCheck );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.

        return ExtensionsForImagesToShowInBrowser.Contains( ext );
      }


      return false;
    }

    public static bool UrlOrPathLooksLikeVideo( string urlOrPath )
    {
      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = urlOrPath;
      if( fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );

      string ext = Path.GetExtension( fileNameToCheck );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.

        return ExtensionsForVideoFiles.Contains( ext );
      }


      return false;
    }

    public static bool UrlOrPathLooksLikeAudio( string urlOrPath )
    {
      // For encrypted files, check the underlying extension instead of the .brenc extension.
      string fileNameToCheck = urlOrPath;
      if( fileNameToCheck.EndsWith( FileHelper.EncryptedFileExtension, StringComparison.OrdinalIgnoreCase ) )
        fileNameToCheck = Path.ChangeExtension( fileNameToCheck, null );

      string ext = Path.GetExtension( fileNameToCheck );

      // If the extension is less than 2 characters long there is definitely no extension on the file name.
      if( ext.Length > 1 )
      {
        ext = ext[ 1.. ].ToLower(); // Take off the actual dot and make it lower case.

        return ExtensionsForAudioFiles.Contains( ext );
      }


      return false;
    }

    public static bool IsDisplayableAsMedia( string filePath, bool checkIfExists = true )
    {
      if( checkIfExists && !File.Exists( filePath ) )
        return false;

      // "webm" is in both the video and audio sets, so either check accepts it.
      return UrlOrPathLooksLikeVideo( filePath ) || UrlOrPathLooksLikeAudio( filePath );
    }

    /// <summary>
    /// Later checks win when several types are present. A null mimeType throws.
    /// </summary>
    public static string MimeTypeToExt( string mimeType )
    {
      string fileExt = null; // Return null if mime type doesn't match image types such as jpg, png, etc.
      if( mimeType.Contains( "image/jpeg" ) )
        fileExt = ".jpg";
      if( mimeType.Contains( "image/png" ) )
        fileExt = ".png";
      if( mimeType.Contains( "image/gif" ) )
        fileExt = ".gif";
      if( mimeType.Contains( "image/bmp" ) )
        fileExt = ".bmp";
      if( mimeType.Contains( "image/svg+xml" ) )
        fileExt = ".svg";

      return fileExt;
    }

    public static string GetHtmlForDisplayingVideo( string url )
    {
      string result = null;

      string videoId = Sys.WebUtilities.GetVideoId( url, out string service );
      int startTime = GetVideoStartTime( url );

      if( videoId != null )
      {
        // YouTube short links and full links produce the same embed. Any other service leaves the
        // result null.
        if( service == "youtu.be" )
          result = @"<iframe width='100%' height='100%' src='https://www.youtube.com/embed/" + videoId + "?start=" + startTime.ToString() + @"' frameborder='0'></iframe>";
        else if( service == "www.youtube.com" )
          result = @"<iframe width='100%' height='100%' src='https://www.youtube.com/embed/" + videoId + "?start=" + startTime.ToString() + @"' frameborder='0'></iframe>";
        else if( service == "vimeo.com" )
          result = @"<iframe src='https://player.vimeo.com/video/" + videoId + @"?title=0&amp;byline=0&amp;portrait=0' width='100%' height='100%' frameborder='0'></iframe>";
      }

      return result;
    }

    private static int GetVideoStartTime( string url )
    {
      int startTime = 0;
      // Matches the first "t=" anywhere in the URL, including inside a longer parameter name.
      int shortParameter = url.IndexOf( "t=", StringComparison.InvariantCultureIgnoreCase ); // Use t= as the short version of the 'start time' parameter.
      if( shortParameter == -1 )
        return startTime;

      shortParameter += 2; // Advance past the 't='.
      // Parses everything after "t=", so "?t=42" gives 42 but "?t=42&x=1" fails to parse and gives
      // 0.
      int.TryParse( url[ shortParameter.. ], out startTime );

      return startTime;
    }

    public static async Task<bool> DownloadUrlAndCheckIfImageAsync( string url, int timeout )
    {
      using HttpWebResponse response = await WebUtilities.DownloadUrlResponseAsync( url, timeout );

      // A null response, which includes download failures, counts as not an image.
      if( response == null )
        return false;

      // Decides from the Content-Type header alone, not from the downloaded bytes.
      if( MimeTypeToExt( response.ContentType ) != null )
        return true;

      return false;
    }

    public static PreviewAction GetPreviewAction(
      ResolvedAttachment resolvedAttachment,
      bool embeddedBrowser,
      bool pdfPreviewEnabled,
      Func<string, bool> isMediaExtensionSupported,
      Func<string, bool> isImageExtensionSupported )
    {
      // For "a.PDF", ext becomes "pdf". With no extension it stays empty, and the Length checks
      // below skip the support callbacks.
      string ext = Path.GetExtension( resolvedAttachment.LocalFilePath ).ToLowerInvariant();
      if( ext.Length > 1 ) ext = ext.Substring( 1 );

      bool isPdfFile = ext == "pdf";
      bool canDisplayAsMedia = ext.Length > 0 && isMediaExtensionSupported( ext );
      bool canDisplayAsImage = ext.Length > 0 && isImageExtensionSupported( ext );
      // An encrypted local file is only reported as such if nothing earlier matched its extension.
      bool isEncryptedFile = ext == FileHelper.EncryptedFileExtension.Substring( 1 );

      // Web URLs return early, so the local-file checks below never apply to them. Without an
      // embedded browser they get no preview.
      if( resolvedAttachment.Type == AttachmentType.ExternalUrl && Sys.Utils.IsWebURL( resolvedAttachment.Location ) )
      {
        if( embeddedBrowser )
        {
          // Special case for an image that is a web url.
          if( canDisplayAsImage )
            return PreviewAction.Image;

          // Special case for any url with a supported media extension.
          if( canDisplayAsMedia )
            return PreviewAction.Media;

          // Special case for PDF.
          if( UrlLooksLikePdf( resolvedAttachment.Location ) )
            return PreviewAction.Pdf;

          // Special case for delegated media services.
          if( !BackendPlatformInfo.IsWindows && UrlLooksLikeVideoService( resolvedAttachment.Location ) )
            return PreviewAction.VideoService;

          // File types that should be opened in the browser such as office files.
          if( ShouldOpenInBrowser( resolvedAttachment.Location ) )
            return PreviewAction.None;

          // Default preview action for Web URLs.
          return PreviewAction.Browser;
        }
        else
          return PreviewAction.None;
      }

      // Only these types map to a file on disk. Other types skip the missing-file check and the
      // local-only cases.
      bool hasLocalFile = resolvedAttachment.Type is AttachmentType.InternalFile or
        AttachmentType.ExternalFile or
        AttachmentType.Icon or
        AttachmentType.NotesAsset or
        AttachmentType.SubFile or
        AttachmentType.MarkdownImage or
        AttachmentType.DynamicWallpaperImage;

      // This is checked before any type-specific preview, so a missing file never reaches a
      // viewer.
      if( hasLocalFile && !File.Exists( resolvedAttachment.LocalFilePath ) )
        return PreviewAction.MissingFile;

      // Special case for PDF.
      if( hasLocalFile && isPdfFile )
      {
        if( !pdfPreviewEnabled )
          return PreviewAction.None;
        return PreviewAction.Pdf;
      }

      // Special case for an image that is a local file.
      if( hasLocalFile && canDisplayAsImage )
        return PreviewAction.Image;

      // Special case for any media is a local file.
      if( hasLocalFile && canDisplayAsMedia )
        return PreviewAction.Media;

      // Special case for Keza-displayable local files.
      if( hasLocalFile && IsDisplayableInKeza( resolvedAttachment.LocalFilePath ) )
        return PreviewAction.Keza;

      // File types that can be displayed in embedded browser, whether as plain text or
      // by using MIME-type auto-detection of the embedded browser
      if( hasLocalFile && IsDisplayableAsText( resolvedAttachment.LocalFilePath ) ||
          IsDisplayableInBrowser( resolvedAttachment.LocalFilePath, checkIfExists: true, isDekuMobile: false, ignoreEncrypted: false ) )
      {
        if( IsDisplayableAsText( resolvedAttachment.LocalFilePath ) )
          return PreviewAction.Text;

        // It's critically important that this happens AFTER text check!
        return PreviewAction.Browser;
      }

      if( hasLocalFile && isEncryptedFile )
        return PreviewAction.EncryptedFile;

      // There is no known preview mechanism for this file type.
      return PreviewAction.None;
    }

    /// <summary>
    /// An app-internal URL, not a web address.
    /// </summary>
    public static readonly string SpinnerUrl = "internal://notes/images/spinner.gif";

    /// <summary>
    /// Lookups use lower-cased extensions, so an entry must be lowercase to match.
    /// </summary>
    public static HashSet<string> ExtensionsToShowAsText { get; private set; } = new()
    {
      "asm", "bas", "c", "cc", "cd", "cfg", "cmd", "cnf", "cpp", "cs", "csproj", "csdproj", "cxx", "dbproj", "def", "dsw", "h", "hpp", "hxx", "i", "idl", "inc", "ini", "inl", "ipproj", "json",
      "log", "lst", "mak", "map", "mk", "odh", "odl", "pkgdef", "pkgundef", "rc", "rc2", "rct", "reg", "rgs", "s", "scr", "sln", "srf", "sol", "sor", "tlh", "tli", "txt", "user", "vb", "vbproj", "vbdproj",
      "vcs", "vdp", "vdproj", "vddproj", "vspscc", "vsscc", "vssscc", "xdr", "xml", "XOML"
    };

    /// <summary>
    /// txt also appears in the text set. Keza is checked first for local files.
    /// </summary>
    public static HashSet<string> ExtensionsToShowInKeza { get; private set; } = new() { "md", "txt" };
    public static HashSet<string> ExtensionsExcludingImagesToShowInBrowser { get; private set; } = new() { "htm", "html", "pdf" };
    /// <summary>
    /// Shared by the browser, image and preview checks. An addition here enables all of them.
    /// </summary>
    public static HashSet<string> ExtensionsForImagesToShowInBrowser { get; private set; } = new() { "bmp", "gif", "svg", "png", "jpg", "jpeg", "webp" };
    public static HashSet<string> ExtensionsForVideoFiles { get; private set; } = new() { "mp4", "webm", "mov", "avi", "mkv", "flv", "wmv", "m4v", "ogv", "3gp", "mpg", "mpeg" };

    public static HashSet<string> ExtensionsForAudioFiles { get; private set; } = new() { "mp3", "wav", "ogg", "m4a", "aac", "flac", "wma", "opus", "oga", "webm" };

    public static bool ShouldOpenInBrowser( string linkAddress )
    {
      return false;
    }
  }
}
