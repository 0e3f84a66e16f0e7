using WelreLio.Core.FileSystem;

namespace VulcanShared.Services;

/// <summary>
/// Knows which spell-check dictionaries are installed: one "code.dic" (with its ".aff") per
/// language in the app's dictionaries folder.
/// </summary>
public class VulcanSpellCheckerManager
{
    private readonly CoreFilePathResolver _coreFilePathResolver;

    public VulcanSpellCheckerManager(CoreFilePathResolver coreFilePathResolver)
    {
        _coreFilePathResolver = coreFilePathResolver;
    }

    /// <summary>Language codes of the installed dictionaries, in order.</summary>
    public Task<List<string>> GetAvailableDictionaryLanguagesAsync() => Task.Run(() =>
        Directory.EnumerateFiles(_coreFilePathResolver.ResolveDictionariesDirectory(), "*.dic")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToList());
}
