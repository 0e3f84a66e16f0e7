using Ixlerio.Model;
using Keza.Model;
using Xunit;

namespace Deku.Tests.Keza;

public class UndoGroupTests
{
    [Fact]
    public void MergedGroupOpenedInsideANewGroup_UndoesOnlyTheNewEdit()
    {
        var document = new Document(DocumentType.Markdown);
        var cursor = new CursorState(new CursorInfo());
        document.StartGroupingActions(cursor, "first");
        document.InsertText(new TextPosition(0, 0), "x", cursor, out _, out _);
        document.StopGroupingActions(cursor, "first");

        document.StartGroupingActions(cursor, "outer");
        document.StartGroupingActions(cursor, "merged", mergeWithPreviousAction: true);
        document.InsertText(new TextPosition(0, 1), "y", cursor, out _, out _);
        document.StopGroupingActions(cursor, "merged");
        document.StopGroupingActions(cursor, "outer");

        document.PerformUndo(cursor, _ => { });
        Assert.Equal("x", document.GetLogicalLine(0));
    }
}
