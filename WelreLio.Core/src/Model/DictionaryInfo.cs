namespace WelreLio.Core.Model;

/// <summary>
/// A spell-check dictionary that can be downloaded: its language, name, size and checksum.
/// </summary>
public class DictionaryInfo
{
    public string LanguageCode { get; set; }
    public string DisplayName { get; set; }
    public long FileSize { get; set; }
    public string Md5Hash { get; set; }
}
