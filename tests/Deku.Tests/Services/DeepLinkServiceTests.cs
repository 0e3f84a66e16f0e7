using Deku.Services.Platform;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Deku.Tests.Services;

public class DeepLinkServiceTests
{
    // A web link to a thought whose ids were cut short (a link copied only in part) opens the
    // start page.
    [Fact]
    public async Task WebLinkWithShortenedIds_OpensTheStartPage()
    {
        var app = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        var deepLinks = app.GetRequiredService<IDeepLinkService>();

        Assert.Equal("/", await deepLinks.ParseDeepLinkUriAsync(new Uri("https://app.welrelio.com/brain/1b2c3d4e-5f6a/7b8c9d0e")));
    }
}
