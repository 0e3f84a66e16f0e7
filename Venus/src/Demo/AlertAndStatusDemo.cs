/*
 * Renders a heading and a clickable button. Clicking it opens an alert through the injected
 * session with two choices, and each choice is bound to a handler that writes a status message
 * back through the same session.
 */
namespace Venus.Demo
{
	using System.Threading.Tasks;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.AspNetCore.Components.Web;
	using Venus;

	public class AlertAndStatusDemo : Microsoft.AspNetCore.Components.ComponentBase
	{
		[global::Microsoft.AspNetCore.Components.InjectAttribute] private VenusSession VenusSession { get; set; } = null!;

		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			__builder.AddMarkupContent(0, "<div class=\"h2 py-6\">Alerts and Status Messages</div>\r\n\r\n");
			__builder.OpenElement(1, "div");
			__builder.AddAttribute(2, "class", "btn");
			__builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskQuestion));
			__builder.AddMarkupContent(4, "\r\n\tAsk me a question\r\n");
			__builder.CloseElement();
		}

	private void AskQuestion()
	{
		// Button labels and actions are matched by position, so "popcorn" runs ChosePopcorn and
		// "chips" runs ChoseChips.
		VenusSession.DisplayAlert("What's better: popcorn or chips?", "Pop Quiz, Hotshot", ["popcorn","chips"], [ChosePopcorn,ChoseChips]);
	}

	private async Task ChosePopcorn()
	{
		VenusSession.SetStatusMessage("You must not like potatoes.");
	}

	private async Task ChoseChips()
	{
		VenusSession.SetStatusMessage("You must not like corn.");
	}
	}
}
