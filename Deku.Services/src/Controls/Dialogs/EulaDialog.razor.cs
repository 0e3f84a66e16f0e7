/*
 * Loads the license text embedded in this assembly, converts it from Markdown to HTML once during
 * initialization, and shows it in a dialog. Accepting records the acceptance in app state,
 * notifies listeners and hides the dialog; rejecting quits the app.
 */
using System.IO;
using System.Reflection;
using Venus;
using Venus.Controls.Dialogs;
using Microsoft.AspNetCore.Components;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Services;
using WelreLio.Sys;
using WelreLio.Core;
using WelreLio.Core.Model;


namespace Deku.Services.Controls.Dialogs;

public partial class EulaDialog : VenusComponentBase
{
	private const string _eulaResourceName = "Deku.Services.license.txt";

	[Inject] private IDekuContainerLocator DekuContainerLocator { get; set; } = null!;
	[Inject] private IClipboardService ClipboardService { get; set; } = null!;
	[Inject] private MarkdownToHtmlConverter MarkdownConverter { get; set; } = null!;
	[Inject] private DekuStateManager DekuStateManager { get; set; } = null!;
	[Inject] private VenusSession VenusSession { get; set; } = null!;
	[Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
	[Inject] private WelreLio.Sys.ILocalizer Localizer { get; set; } = null!;

	public event EventHandler? OnAccepted;

	private bool IsDeku => BackendPlatformInfo.IsDeku;

	private BaseDialog? _baseDialog;
	private MarkupString _eulaContent;
	private string _rawMarkdown = "";

	protected override async Task InitializeAsync()
	{
		_eulaContent = await GetEulaContent();
	}

	private async Task<MarkupString> GetEulaContent()
	{
		var assembly = Assembly.GetAssembly(typeof(EulaDialog))
				 ?? throw new Exception("Missing assembly");

		// The resource name must match the assembly's embedded resource exactly; a mismatch gives
		// a null stream and the FileNotFoundException below.
		using var stream = assembly.GetManifestResourceStream(_eulaResourceName);
		if (stream == null)
		{
			throw new FileNotFoundException($"Embedded resource '{_eulaResourceName}' not found.");
		}

		using var reader = new StreamReader(stream);
		var markdownContent = await reader.ReadToEndAsync();
		// The full text is kept for copying, including the lines that are skipped from the
		// rendered view.
		_rawMarkdown = markdownContent;
		// Drops the first two lines before rendering, e.g. a title line, a blank line and then the
		// body gives HTML for the body only.
		var bodyContent = string.Join('\n', markdownContent.Split('\n').Skip(2));
		var htmlContent = await MarkdownConverter.ConvertMarkdownToHtml(bodyContent);
		return new MarkupString(htmlContent);
	}

	public void Show()
	{
		// Does nothing while _baseDialog is still null.
		_baseDialog?.Show();
	}

	private async Task CopyAsText()
	{
		// Before initialization finishes, or if the resource is empty, nothing is copied.
		if (string.IsNullOrEmpty(_rawMarkdown))
		{
			return;
		}
		await ClipboardService.SetTextAsync(_rawMarkdown);
	}

	private bool ShowRejectButton => BackendPlatformInfo.OsType != OsType.Windows;

	private Task SubmitAsync()
	{
		// The flag is set before OnAccepted is raised, so handlers already see the EULA as
		// accepted.
		DekuStateManager.AppStateSettings.DidAcceptEula = true;
		OnAccepted?.Invoke(this, EventArgs.Empty);
		_baseDialog?.Hide();
		return Task.CompletedTask;
	}

	private Task RejectAsync()
	{
		// Does not touch DidAcceptEula; without a current container nothing happens.
		DekuContainerLocator.Current?.QuitApp();
		return Task.CompletedTask;
	}
}
