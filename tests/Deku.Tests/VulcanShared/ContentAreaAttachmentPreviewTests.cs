using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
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

    // A folder previewed in the content area, and a folder inside it opened there: a change of the
    // page's state lists that folder again and keeps its trail instead of going back to the thought.
    [Fact]
    public async Task FolderOpenedInsideAPreviewedFolder_StaysOpenWhenThePageStateChanges()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var folder = Directory.CreateTempSubdirectory().CreateSubdirectory("Seeds").FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Herbs")).FullName, "basil.txt"), "Sow in May.");
        var home = (await brain.GetThoughtAsync(brain.Brain.HomeThoughtId, false)).Thought;
        // The folder as the brain holds it (a folder row, a row for each entry under it).
        await brain.Brain!.BrainLogicConnector.CreateAttachmentAsync(brain.BrainId, new Attachment(brain.BrainId, home.Id, Attachment.EntityType.Thought,
            "Seeds", "Seeds", 0, null, AttachmentType.InternalDirectory), false, AttachmentDisposition.InternalAndLeaveSource, null, folder);
        var attachments = (await brain.GetTopLevelAttachmentsAsync(home.Id, Attachment.EntityType.Thought)).Item;
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.RecorderWithSettings>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;
        var entity = new ContentEntityContext(home, "Garden", "", null, Guid.Empty, attachments, null, Guid.Empty, null, [], false);
        var control = context.Render<EntityContextAttachmentsControl>(p => p.AddCascadingValue(page)
            .Add(c => c.EntityContext, entity).Add(c => c.StartingFolder, attachments.Single()).Add(c => c.ShowToolbar, true));
        control.WaitForAssertion(() => Assert.Contains("Herbs", control.Markup));

        control.Find("[title$='Herbs']").Click();
        control.WaitForAssertion(() => Assert.Contains("basil.txt", control.Markup));
        var stateChanged = (EventHandler)((BrainViewTests.Recorder)(object)page).Calls.First(c => c.Method == "set_CascadingStateChange").Args[0]!;
        await control.InvokeAsync(() => stateChanged(page, EventArgs.Empty));

        control.WaitForAssertion(() => Assert.Contains("basil.txt", control.Markup));
        Assert.Equal("Seeds", control.Find("button.text-link").TextContent);
    }

    // A folder inside a previewed folder is open when the previewed folder is deleted: the brain's
    // change, passed on from outside the page's renderer, brings the list back to the thought.
    [Fact]
    public async Task OpenFolderDeleted_ChangePassedOnFromOutsideTheRenderer_ListsTheThoughtAgain()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var folder = Directory.CreateTempSubdirectory().CreateSubdirectory("Seeds").FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Herbs")).FullName, "basil.txt"), "Sow in May.");
        var home = (await brain.GetThoughtAsync(brain.Brain.HomeThoughtId, false)).Thought;
        await brain.Brain!.BrainLogicConnector.CreateAttachmentAsync(brain.BrainId, new Attachment(brain.BrainId, home.Id, Attachment.EntityType.Thought,
            "Seeds", "Seeds", 0, null, AttachmentType.InternalDirectory), false, AttachmentDisposition.InternalAndLeaveSource, null, folder);
        var attachments = (await brain.GetTopLevelAttachmentsAsync(home.Id, Attachment.EntityType.Thought)).Item;
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.RecorderWithSettings>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;
        ContentEntityContext Entity(List<Attachment> list) => new(home, "Garden", "", null, Guid.Empty, list, null, Guid.Empty, null, [], false);
        var control = context.Render<EntityContextAttachmentsControl>(p => p.AddCascadingValue(page)
            .Add(c => c.EntityContext, Entity(attachments)).Add(c => c.StartingFolder, attachments.Single()).Add(c => c.ShowToolbar, true));
        control.WaitForAssertion(() => Assert.Contains("Herbs", control.Markup));
        control.Find("[title$='Herbs']").Click();
        control.WaitForAssertion(() => Assert.Contains("basil.txt", control.Markup));

        // As the brain page: the entity with its attachments after the change, then the change.
        await brain.DeleteAttachmentFromBlobstoreAsync(attachments.Single(), null, false);
        var left = (await brain.GetTopLevelAttachmentsAsync(home.Id, Attachment.EntityType.Thought)).Item;
        control.Render(p => p.Add(c => c.EntityContext, Entity(left)));
        var evicted = (Func<object, DataChangedEventArgs, Task>)((BrainViewTests.Recorder)(object)page).Calls.First(c => c.Method == "add_DataEvicted").Args[0]!;
        await evicted(page, new DataChangedEventArgs(Evictor.Create(brain.BrainId, Guid.Empty)));

        control.WaitForAssertion(() => Assert.DoesNotContain("basil.txt", control.Markup));
        Assert.Empty(control.FindAll("button.text-link"));
    }
}
