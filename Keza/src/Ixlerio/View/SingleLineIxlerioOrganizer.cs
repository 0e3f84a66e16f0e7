using Ixlerio.Model;
using HtmlAgilityPack;
using Keza.Model;
using Keza.View;

namespace Ixlerio.View;

/// <summary>
/// To accomodate the needs of a single line editor with no wordwrap.
/// </summary>
/// <seealso cref="Keza.View.SimpleKezaOrganizer" />
public class SingleLineIxlerioOrganizer : SimpleKezaOrganizer
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SingleLineIxlerioOrganizer"/> class.
    /// </summary>
    /// <param name="ixlerioWrapperView">The ixlerio wrapper view.</param>
    public SingleLineIxlerioOrganizer(IKezaWrapperView ixlerioWrapperView) : base(ixlerioWrapperView)
    {

        Document = new(DocumentType.Text, true);

        // Painting the desktop in the page colour hides the area around the sheet, so the single
        // line reads as one field. UpdateColors must follow so the wrapper view picks up the
        // changed colours.
        kezaColors.Desktop = kezaColors.Page;
        ixlerioWrapperView.UpdateColors();

    }

    /// <inheritdoc />
    public override void OnResized(int width, int height)
    {
        // The base resize runs first, so the margins, edge hiding and fade set below are applied
        // after it on every resize.
        base.OnResized(width, height);

        MasterKezaSheet.SetMargins(5, 15, 4, 5);
        MasterKezaSheet.HideSheetEdges = true;
        // A zero duration shows the sheet at once with no fade.
        MasterKezaSheet.FadeIn(0);

    }
    public override bool DisableWordWrap { get; set; }
}
