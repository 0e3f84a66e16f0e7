/*
 * Holds a theme's name and file path and reads a hash suffix from the file name when constructed.
 * Equality, == and != compare only the path, and the hash code comes from that suffix, so
 * instances with the same path compare and hash alike.
 */
using System;
using System.IO;
using WelreLio.Client;
using WelreLio.Sys.Logging;

namespace VulcanShared.Pages.BrainView;

public class Theme
{
  private const string HashSeparator = "-==-";

  private string themeName;
  private string themeFilePath;

  private ApplicationFilePathResolver _applicationFilePathResolver;

  public string ThemeFilePath
  {
    get => themeFilePath;
    set => themeFilePath = value;
  }

  public string ThemeName
  {
    get => themeName;
    set => themeName = value;
  }

  public string ThemeHash { get; set; }

  /// <summary>
  /// The hash is the text after the last separator in the file name without extension. For example,
  /// "dark-==-1a2b.css" gives "1a2b", and a name with no separator gives an empty hash.
  /// </summary>
  public Theme(string name, string path) {
    themeName = name;
    themeFilePath = path;

    string themeFileName = Path.GetFileNameWithoutExtension(path);
    int hashSeparatorIndex = themeFileName.LastIndexOf(HashSeparator, StringComparison.Ordinal);

    ThemeHash = hashSeparatorIndex == -1 ? "" : themeFileName.Substring(hashSeparatorIndex + HashSeparator.Length);
  }

  public override bool Equals(object obj) {
    if(!(obj is Theme otherTheme)) {
      return false;
    }

    return themeFilePath == otherTheme.themeFilePath;
  }

  public static bool operator ==(Theme theme1, Theme theme2)
  {
    // Casting to object avoids calling this operator recursively. A null right operand with a
    // non-null left one reaches Equals, which returns false.
    if ((object)theme1 == null && (object)theme2 == null)
      return true;

    if ((object)theme1 is null)
      return false;

    return theme1.Equals(theme2);
  }

  public static bool operator !=(Theme theme1, Theme theme2) {
    return theme1 == theme2 == false;
  }

  public override int GetHashCode() {
    if(string.IsNullOrEmpty(ThemeHash)) {
      return 0;
    }

    // The hash comes from the path, so themes that are equal by path hash alike. Non-hex text or
    // values beyond 32 bits fall back to the hash of the path.
    try {
      return Convert.ToInt32(ThemeHash, 16);
    } catch(Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) {
      return themeFilePath == null ? 0 : themeFilePath.GetHashCode();
    }
  }

  private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Desktop.Theme");
}
