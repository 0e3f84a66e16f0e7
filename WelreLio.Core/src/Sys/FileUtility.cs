using ICSharpCode.SharpZipLib.Zip;

namespace WelreLio.Sys;

public static class FileUtility
{
    /// <summary>
    /// The name itself if the folder holds nothing of that name, else the first free
    /// "name (n).ext".
    /// </summary>
    public static string MakeNameUniqueUsingNumberSuffix(string folder, string name)
    {
        var baseName = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var candidate = name;
        for (int n = 1; Exists(Path.Combine(folder, candidate)); n++)
            candidate = $"{baseName} ({n}){extension}";
        return candidate;

        static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Reads the id stored in the file, or writes a new one there when the file is missing or
    /// holds no id.
    /// </summary>
    public static Guid GetOrCreateGuidFromFile(string path)
    {
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var guid) && guid != Guid.Empty)
            return guid;

        guid = Guid.NewGuid();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, guid.ToString());
        return guid;
    }

    /// <summary>
    /// The sum of the uncompressed sizes of the archive's entries; reads the stream to its end.
    /// </summary>
    public static long GetTotalUnzippedSize(Stream stream)
    {
        long total = 0;
        using var zip = new ZipInputStream(stream) { IsStreamOwner = false };
        var buffer = new byte[81920];
        while (zip.GetNextEntry() is { } entry)
        {
            if (entry.IsDirectory)
                continue;
            if (entry.Size >= 0)
            {
                total += entry.Size;
                continue;
            }
            int read;
            while ((read = zip.Read(buffer, 0, buffer.Length)) > 0)
                total += read;
        }
        return total;
    }

    /// <summary>
    /// The entry paths of the archive that would be longer than <paramref name="maxPathLength"/>
    /// when placed under a base path of <paramref name="basePathLength"/> characters.
    /// </summary>
    public static List<string> CheckArchiveForLongPaths(Stream stream, int basePathLength, int maxPathLength)
    {
        var result = new List<string>();
        using var zip = new ZipInputStream(stream) { IsStreamOwner = false };
        while (zip.GetNextEntry() is { } entry)
        {
            if (basePathLength + entry.Name.Length > maxPathLength)
                result.Add(entry.Name);
        }
        return result;
    }

    /// <summary>
    /// Puts the files of the directory, with its subdirectories, into a new zip file.
    /// </summary>
    public static void Zip(string zipFilePath, string directory)
    {
        if (File.Exists(zipFilePath))
            File.Delete(zipFilePath);
        new FastZip { CreateEmptyDirectories = true }.CreateZip(zipFilePath, directory, true, null);
    }

    /// <summary>
    /// Extracts a zip file into the folder; existing files are replaced only when
    /// <paramref name="overwrite"/> is set.
    /// </summary>
    public static async Task UnzipAsync(string zipFilePath, string targetFolder, bool overwrite = true)
    {
        await using var stream = File.OpenRead(zipFilePath);
        await stream.UnzipAsync(targetFolder, overwrite);
    }

    /// <summary>Extracts a zip stream into the folder, as <see cref="UnzipAsync(string, string, bool)"/>.</summary>
    public static async Task UnzipAsync(this Stream stream, string targetFolder, bool overwrite = true)
    {
        var root = Path.GetFullPath(targetFolder);
        await UnzipAsync(stream,
            createDirectory: dir => Directory.CreateDirectory(SafeCombine(root, dir)),
            writeStreamAcquired: name =>
            {
                var path = SafeCombine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                return Task.FromResult<Stream>(File.Create(path));
            },
            fileExists: (name, _) => !overwrite && File.Exists(SafeCombine(root, name)),
            onStatus: _ => { });
    }

    /// <summary>
    /// Extracts a zip stream through callbacks: directories are made with
    /// <paramref name="createDirectory"/>, each file is written to the stream from
    /// <paramref name="writeStreamAcquired"/> unless <paramref name="fileExists"/> says it is
    /// already there (by name and modification time).
    /// </summary>
    public static async Task UnzipAsync(Stream stream, Action<string> createDirectory, Func<string, Task<Stream>> writeStreamAcquired,
        Func<string, DateTime, bool> fileExists, Action<string> onStatus)
    {
        using var zip = new ZipInputStream(stream) { IsStreamOwner = false };
        int count = 0;
        while (zip.GetNextEntry() is { } entry)
        {
            var name = entry.Name.Replace('\\', '/');
            if (entry.IsDirectory)
            {
                createDirectory(name.TrimEnd('/'));
                continue;
            }

            var directory = Path.GetDirectoryName(name);
            if (!string.IsNullOrEmpty(directory))
                createDirectory(directory);

            if (fileExists(name, entry.DateTime))
                continue;

            await using (var target = await writeStreamAcquired(name))
                await zip.CopyToAsync(target);

            if (++count % 1000 == 0)
                onStatus($"Unpacked {count:N0} files");
        }
        onStatus($"Unpacked {count:N0} files");
    }

    private static string SafeCombine(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(root, StringComparison.Ordinal))
            throw new IOException($"Archive entry \"{relative}\" points outside the target folder.");
        return path;
    }
}
