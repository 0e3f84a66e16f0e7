/*
 * Shows a thought's share link; Show stores the name, URL and copied state before opening and
 * re-rendering, and Hide clears the copied flag.
 */
namespace VulcanShared.Controls.Dialogs;

public partial class ShareLinkDialog
{
	private Venus.Controls.Dialogs.BaseDialog _baseDialog = null!;
	private bool _copied;
	
	public string ThoughtName { get; set; } = null!;
	public string LinkUrl { get; set; } = null!;

	public void Show (string thoughtName, string linkUrl, bool alreadyCopied)
	{
		ThoughtName = thoughtName;
		LinkUrl = linkUrl;
		_copied = alreadyCopied;
		
		_baseDialog.Show();
		StateHasChanged();
	}

	public void Hide ()
	{
		_copied = false;
		_baseDialog.Hide();
	}
}
