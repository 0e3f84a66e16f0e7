/*
 * Wraps a text-input dialog: Show opens it, and a submitted value first hides the dialog and is
 * then passed to the optional OnSubmitAsync callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Client.Model;
using WelreLio.Sys;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public partial class SelectUserByEmailDialog
{
	private SimpleTextInputDialog _dialog = null!;

	[Parameter]
	public Func<string, Task>? OnSubmitAsync { get; set; }

	async Task SubmitAsync (string val)
	{
		_dialog.Hide();

		if (OnSubmitAsync is not null)
			await OnSubmitAsync (val);
	}

	public void Show ()
		=> _dialog.Show();
}
