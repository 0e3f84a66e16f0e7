using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class ContentAreaAttachmentPreviewTests
{
    // A web address previewed in the content area is not loaded again when the page renders again
    // (the user may have browsed on in it); once the preview is left, the same address opens anew.
    [Fact]
    public async Task PreviewedUrl_IsNotLoadedAgainByARender_ButIsOnceThePreviewWasLeft()
    {
        var webView = DispatchProxy.Create<IWebEmbedRenderer, BrainViewTests.Recorder>();
        await using var context = await TestEnvironment.CreateAppContextAsync(services => services.AddSingleton(webView));
        using var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        await brain.ActivateThoughtAsync(brain.Brain.HomeThoughtId);
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.Recorder>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;
        int Loads() => ((BrainViewTests.Recorder)(object)webView).Calls.Count(c => c.Method == nameof(IWebEmbedRenderer.Navigate));
        const string url = "file:///tmp/garden.svg";
        var preview = context.Render<ContentAreaAttachmentPreview>(p => p.AddCascadingValue(page)
            .Add(c => c.BrainContext, brain).Add(c => c.IsPreviewingAttachment, true).Add(c => c.PreviewUrl, url));

        preview.Render(p => p.Add(c => c.IsPlexMaximized, false));
        Assert.Equal(1, Loads());

        preview.Render(p => p.Add(c => c.IsPreviewingAttachment, false).Add(c => c.PreviewUrl, null));
        preview.Render(p => p.Add(c => c.IsPreviewingAttachment, true).Add(c => c.PreviewUrl, url));
        Assert.Equal(2, Loads());
    }
}
