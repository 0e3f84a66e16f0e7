namespace WelreLio.Core.Response;

/// <summary>
/// Says whether a file was found and, if so, its path. On the not-found result, Path stays null and
/// FileExists is false.
/// </summary>
public class FilePathResponse : Response<FilePathResponse>
{
    public bool FileExists { get; private set; }

    public string Path { get; private set; }

    public static FilePathResponse CreateSuccess(string path)
    {
        return new FilePathResponse
        {
            FileExists = true,
            Path = path
        };
    }

    public static FilePathResponse CreateNotFound()
    {
        return new FilePathResponse
        {
            FileExists = false
        };
    }
}
