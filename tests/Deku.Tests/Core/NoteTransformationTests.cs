using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Core;

public class NoteTransformationTests
{
    /// <summary>A note whose brain link was cut off before its closing parenthesis, as a brain copy renews its ids.</summary>
    [Fact]
    public void NoteWithAnUnclosedBrainLink_KeepsItsText()
    {
        var oldBrainId = Guid.NewGuid();
        var newBrainId = Guid.NewGuid();
        var notes = "Prune in late winter, see [Apple trees](brain://Zq9";

        var renewed = NoteTransformationLogic.AssignRelativeBrainLinksNewGuid(notes, new GuidTransformer(oldBrainId, newBrainId), oldBrainId, newBrainId, NoteType.MarkdownText);

        Assert.Equal(notes, renewed);
    }
}
