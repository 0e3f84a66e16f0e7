/*
 * Shows a hover grid of 8 rows by 10 columns for choosing a table size, and reports the chosen row
 * and column counts through OnSubmit. Hovering a cell stores its row and column as strings. Each
 * render parses them back to shade every cell inside that rectangle, and leaving the grid resets
 * the selection to 0 by 0. Clicking any cell submits the current counts and then clears the
 * selection.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Venus.Controls.Dialogs;

public class InsertTableDialog : ComponentBase
{
	/// <summary>
	/// Counts are kept as digit strings so the size label can show them directly; they are parsed
	/// to int wherever a number is needed.
	/// </summary>
	private string NumRowsSelected = "0";
	private string NumColumnsSelected = "0";
	/// <summary>
	/// Gives each otherwise empty cell a text node that shows no visible character.
	/// </summary>
	private char ZeroWidthSpace = '\u200B';
	[Parameter]
	public Action<int, int> OnSubmit { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "popup-window z-50 text-xs divide-y divide-vapp-border focus:outline-none drop-shadow-[0_10px_8px_rgba(0,0,0,0.25)]");
		builder.AddAttribute(2, "role", "menu");
		builder.AddAttribute(3, "aria-orientation", "vertical");
		builder.AddAttribute(4, "aria-labelledby", "menu-button");

		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "bg-vapp-elevated-2 rounded-md shadow max-w-xs sm:max-w-sm md:max-w-md lg:max-w-lg mx-auto");

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "overflow-y-auto");
		builder.AddAttribute(9, "style", "max-height:70vh;");

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "rounded-md w-full flex flex-col items-center mx-auto p-1.5 pb-0");

		builder.OpenElement(12, "div");
		// grid-rows-8 with grid-flow-col fills cells top to bottom, then left to right, which
		// matches the loops below: columns outside, rows inside.
		builder.AddAttribute(13, "class", "grid grid-rows-8 grid-flow-col w-44 h-36 mx-auto mb-0 gap-px");
		builder.AddAttribute(14, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeSelection("0-0")));

		for (int column = 1; column <= 10; column++)
		{
			for (int row = 1; row <= 8; row++)
			{
				// Each cell captures its own "row-column" string for the hover handler; for
				// example, row 3 of column 5 gives "3-5".
				string gridValue = $"{row}-{column}";
				// A cell is shaded when it lies inside the selected rectangle; with selection
				// "3-5", cell 2-4 is shaded and cell 4-2 is not.
				bool isSelected = row <= int.Parse(NumRowsSelected) && column <= int.Parse(NumColumnsSelected);
				string background = isSelected ? "bg-vapp-accent-primary" : "bg-vapp-surface-3";
				string border = isSelected ? "border-vapp-accent-primary/60" : "border-vapp-border/60";

				builder.OpenElement(15, "div");
				builder.AddAttribute(16, "class", background + " " + border + " rounded-sm border-2 ");
				builder.AddAttribute(17, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeSelection(gridValue)));
				// Every cell shares one click handler, which submits the selection set by the most
				// recent hover.
				builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertTable));
				builder.AddContent(19, ZeroWidthSpace);
				builder.CloseElement();
			}
		}
		builder.CloseElement();
		builder.AddMarkupContent(20, "\n\t\t\t\t");

		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "bg-transparent my-0.5 flex flex-row items-center justify-center w-/12 gap-8");
		builder.OpenElement(23, "div");
		builder.AddAttribute(24, "class", "flex flex-row items-center");
		builder.OpenElement(25, "p");
		builder.AddAttribute(26, "class", "text-sm font-medium text-vapp-text-primary");
		builder.AddContent(27, NumRowsSelected);
		builder.AddContent(28, " x ");
		builder.AddContent(29, NumColumnsSelected);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void ChangeSelection(string gridValue)
	{
		// Splits at the first hyphen, so "3-5" yields "3" rows and "5" columns.
		string numRows = gridValue.Substring(0, gridValue.IndexOf('-'));
		string numColumns = gridValue.Substring(gridValue.IndexOf('-') + 1);

		NumRowsSelected = numRows;
		NumColumnsSelected = numColumns;
	}

	private void InsertTable()
	{
		OnSubmit?.Invoke(int.Parse(NumRowsSelected), int.Parse(NumColumnsSelected));
		// Resetting after the callback means no cells are shaded when the grid is next rendered.
		NumRowsSelected = "0";
		NumColumnsSelected = "0";
	}
}
