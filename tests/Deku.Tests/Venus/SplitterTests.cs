using Bunit;
using Venus.Controls;
using Xunit;

namespace Deku.Tests.Venus;

public class SplitterTests
{
    // A window narrower than both panes' minimum sizes together (the brain view asks for 640 and
    // 530 px) leaves the splitter where it is.
    [Fact]
    public async Task ContainerNarrowerThanBothMinimums_KeepsThePosition()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var splitter = context.Render<Splitter>(p => p
            .Add(s => s.Orientation, Splitter.SplitterOrientation.Horizontal)
            .Add(s => s.MinFirstSizePx, 640)
            .Add(s => s.MinSecondSizePx, 530));

        await splitter.InvokeAsync(() => splitter.Instance.OnContainerResized(1000));

        Assert.Equal(50, splitter.Instance.Position);
    }
}
