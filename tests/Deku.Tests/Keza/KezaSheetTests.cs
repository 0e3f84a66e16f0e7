using Ixlerio.Model;
using Keza;
using Keza.Model;
using Keza.View;
using Xunit;

namespace Deku.Tests.Keza;

public class KezaSheetTests
{
    static OffscreenKezaOrganizer OrganizerWith(string text)
    {
        var organizer = new OffscreenKezaOrganizer(new OffscreenKezaWrapperView());
        organizer.HideSystemText = true;
        organizer.Document.SetSectionText(organizer.Document.FirstSectionId, text);
        return organizer;
    }

    // A discarded editor organizer is collected instead of being held for good by the shared
    // typeface store. (Before its first resize it has no sheet, whose view info cache holds it too.)
    [Fact]
    public void DiscardedOrganizer_IsCollected()
    {
        var organizer = DiscardedOrganizer();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.False(organizer.IsAlive);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static WeakReference DiscardedOrganizer() => new(new SimpleKezaOrganizer(new OffscreenKezaWrapperView()));

    [Fact]
    public void SearchWithRegEx_SkipsEmptyMatches()
    {
        var organizer = OrganizerWith("one\n\ntwo");
        organizer.SearchWithRegEx("o*", false, false);
        Assert.Equal(2, organizer.SearchResultCount);
    }

    [Fact]
    public void RightSentence_MovesPastTheFullStop()
    {
        var organizer = OrganizerWith("One. Two.");
        var first = organizer.GetTextPositionAfterMoveCursorCommand(MoveCursorCommand.RightSentence, new TextPosition(0, 0));
        var second = organizer.GetTextPositionAfterMoveCursorCommand(MoveCursorCommand.RightSentence, first);
        Assert.Equal(new TextPosition(0, 4), first);
        Assert.Equal(new TextPosition(0, 9), second);
    }

    [Fact]
    public void TableMoveColumnLeftOnTheFirstColumn_ClosesTheUndoGroupAndLeavesNoCursorMarkers()
    {
        var organizer = OrganizerWith("|a|b|\n|c|d|");
        organizer.SetSelection(new TextPosition(0, 2), new TextPosition(0, 2), false);

        Assert.Throws<InvalidOperationException>(() => organizer.TableMoveColumnLeft(new TextPosition(0, 2)));

        Assert.False(organizer.Document.IsUndoGroupingActive);
        Assert.Equal("|a|b|\n|c|d|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }

    [Fact]
    public void TableDeleteColumn_WithTheCaretAtTheStartOfACell_DeletesThatCell()
    {
        var organizer = OrganizerWith("|a|b|c|\n|d|e|f|");
        organizer.SetSelection(new TextPosition(0, 5), new TextPosition(0, 5), false);

        organizer.TableDeleteColumn(new TextPosition(0, 5));

        Assert.Equal("|a|b|\n|d|e|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }

    [Fact]
    public void TableInfoGetCellRange_SpansTheTextOfThatCell()
    {
        var organizer = OrganizerWith("|a|bb|c|");

        var range = organizer.GetTableInfo(0).GetCellRange(2, 0);

        Assert.Equal(new TextPosition(0, 3), range.Start);
        Assert.Equal(new TextPosition(0, 5), range.End);
    }

    [Fact]
    public void TableInfoColumnWidths_ReleaseTheImagesTheyMeasure()
    {
        var organizer = OrganizerWith("|![](table-widths.png)|b|");

        _ = organizer.GetTableInfo(0).TableScale;

        var image = KezaImageManager.Instance.GetImageForAddress("table-widths.png", organizer.Document.GetBasePath(new TextPosition(0, 0)));
        image.Release();
        Assert.False(image.IsInUse);
    }

    [Fact]
    public void TableJustifyRow_OnARowShorterThanTheTable_JustifiesItsCells()
    {
        var organizer = OrganizerWith("|a|b|c|\n|d|e|");
        organizer.SetSelection(new TextPosition(1, 1), new TextPosition(1, 1), false);

        organizer.TableJustifyRow(new TextPosition(1, 1), Justification.Right);

        Assert.Equal("|a|b|c|\n|=>d|=>e|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }

    [Fact]
    public void TableJustifyColumn_WhereTheHeaderRowLacksTheCell_JustifiesTheColumn()
    {
        var organizer = OrganizerWith("|a|\n|b|c|");
        organizer.SetSelection(new TextPosition(0, 1), new TextPosition(0, 1), false);

        organizer.TableJustifyColumn(new TextPosition(1, 4), Justification.Right);

        Assert.Equal("|a|=>|\n|b|c|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }

    [Fact]
    public void TableDuplicateRow_CopiesARowShorterThanTheTable()
    {
        var organizer = OrganizerWith("|a|b|c|\n|d|e|");
        organizer.SetSelection(new TextPosition(1, 1), new TextPosition(1, 1), false);

        organizer.TableDuplicateRow(new TextPosition(1, 1));

        Assert.Equal("|a|b|c|\n|d|e|\n|d|e|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }

    [Fact]
    public void TableDuplicateColumn_CopiesAColumnThatARowLacks()
    {
        var organizer = OrganizerWith("|a|b|c|\n|d|");
        organizer.SetSelection(new TextPosition(0, 4), new TextPosition(0, 4), false);

        organizer.TableDuplicateColumn(new TextPosition(0, 4));

        Assert.Equal("|a|b|b|c|\n|d|", organizer.Document.GetSectionText(organizer.Document.FirstSectionId));
    }
}
