/*
 * Echoes text submitted through input dialogs back to the user as an alert, one handler as plain
 * text and one inside preformatted HTML.
 */
namespace Venus.Demo
{
    public partial class SimpleTextInputDemo
    {
        #region Fields...

        Controls.Dialogs.SimpleTextInputDialog _simpleTextInputDialog = null!;
        Controls.Dialogs.SimpleTextInputDialog _simpleTextInputDialogML = null!;

        #endregion

        #region Event Handlers...

        
        private async Task TextSubmittedAsync(string text)
        {
            VenusSession.DisplayAlert($"You said: {text}");
        }

        
        private async Task MoreTextSubmittedAsync(string text)
        {
            // Encoding keeps the entered text literal while allowHtml renders the surrounding
            // markup; pre-wrap keeps its line breaks.
            VenusSession.DisplayAlert($"You said:<br><br><pre style='white-space: pre-wrap; font-family: inherit;'>{System.Web.HttpUtility.HtmlEncode(text)}</pre>", allowHtml: true);
        }

        #endregion
    }
}
