using Bunit;
using Venus.Controls;
using Xunit;

namespace Deku.Tests.Venus;

public class TextPreviewerTests
{
    // Text typed while a save is still running is not taken as saved: the next save sends it.
    [Fact]
    public async Task TextTypedWhileSaving_IsSavedByTheNextSave()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var saving = new TaskCompletionSource();
        var saved = new List<string>();
        var previewer = context.Render<TextPreviewer>(p => p
            .Add(t => t.Content, "a")
            .Add(t => t.IsEditable, true)
            .Add(t => t.OnSave, async text => { saved.Add(text); await saving.Task; }));

        previewer.Find("textarea").Input("ab");
        var firstSave = previewer.Instance.SaveIfDirtyAsync();
        previewer.Find("textarea").Input("abc");
        saving.SetResult();
        await firstSave;
        await previewer.Instance.SaveIfDirtyAsync();

        Assert.Equal(["ab", "abc"], saved);
    }
}
