using WelreLio.Core.Model;
using WelreLio.Core.Response;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Serves the spell-check dictionaries: the manifest of what exists, and each one as a zip.
/// </summary>
public interface IDictionaryProvider
{
    Task<GenericResponse<List<DictionaryInfo>>> GetDictionariesManifestAsync();
    Task<BlobReadResponse> DownloadDictionaryAsync(string languageCode);
}
