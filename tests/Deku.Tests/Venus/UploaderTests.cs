using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using Venus.Controls;
using Xunit;

namespace Deku.Tests.Venus;

public class UploaderTests
{
    private sealed class BrowserFile(string name, string text) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => DateTimeOffset.UnixEpoch;
        public long Size => text.Length;
        public string ContentType => "text/plain";
        public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) =>
            new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
    }

    // An empty file left at the target by an earlier run is written over, and the uploads after it go on.
    [Fact]
    public async Task EmptyFileAtTheTarget_IsWrittenOver_AndTheNextUploadsFollow()
    {
        var services = new ServiceCollection();
        global::Venus.Startup.ConfigureServices(new ConfigurationBuilder().Build(), services);
        await using var provider = services.BuildServiceProvider();
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "");
        var uploads = new List<Upload> { new(new BrowserFile("a.txt", "first"), folder), new(new BrowserFile("b.txt", "second"), folder) };

        await new Uploader(provider.GetRequiredService<TempFileDeletionHelper>()).TransferPendingUploads(uploads, null, null);

        Assert.Equal([UploadStatus.Complete, UploadStatus.Complete], uploads.Select(u => u.UploadStatus));
        Assert.Equal(["first", "second"], uploads.Select(u => File.ReadAllText(u.LocalPath)));
    }
}
