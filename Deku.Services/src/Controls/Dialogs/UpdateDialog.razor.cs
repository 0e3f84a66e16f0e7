/*
 * A Blazor dialog that offers an available update. Setup fills its fields, converts the markdown
 * release notes to HTML and requests a render. Show opens the wrapped BaseDialog, which exists
 * only once a render has captured its reference. The dialog shows the version, a services notice
 * for paid updates and the notes. When the check was not started by the user, it also shows a
 * checkbox that writes the reminder preference to the app settings as soon as it is clicked.
 * Submitting starts the supplied callback without waiting for it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Version = System.Version;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared;
using VulcanShared.Controls;

namespace Deku.Services.Controls.Dialogs;

public class UpdateDialog : ComponentBase
{
	[Inject]
	private MarkdownToHtmlConverter MarkdownConverter { get; set; } = null!;
	[Inject]
	private DekuStateManager DekuStateManager { get; set; } = null!;
	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	/// <summary>
	/// Set by the reference capture during rendering, so it stays null until the dialog has
	/// rendered once.
	/// </summary>
	private BaseDialog? _baseDialog;

	public Version? _latestVersion;
	public string? _title;
	/// <summary>
	/// A MarkupString is rendered as raw HTML, not escaped text.
	/// </summary>
	public MarkupString _releaseNotes;
	public string? _updateButtonLabel;
	public bool _isPaidUpdate;
	public bool _isUserInitiated;
	public Func<Task>? _onUpdateButtonClickedAsync;
	private bool _dontRemindAgain;
	private string? _dontRemindAgainLabel;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<BaseDialog>(0);
		builder.AddComponentParameter(1, "Title", _title);
		builder.AddComponentParameter(2, "ShowCloseDialogButton", true);
		builder.AddComponentParameter(3, "ShowSubmitButton", true);
		builder.AddComponentParameter(4, "ShowCancelButton", true);
		builder.AddComponentParameter(5, "CustomSubmitButtonLabel", _updateButtonLabel);
		// The method group is cast so its type matches the Func<Task<bool>> that the parameter is
		// given.
		builder.AddComponentParameter(6, "OnSubmitAsync", (Func<Task<bool>>)OnSubmitAsync);
		builder.AddComponentParameter(7, "Settings", new BaseDialog.DialogSettings
		{
			IsFullPageWidthWhenNarrow = true,
			IsDraggable = true,
			PersistDialog = true
		});
		builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildDialogContent);
		// Captures the BaseDialog instance so Show can open it.
		builder.AddComponentReferenceCapture(33, reference => _baseDialog = (BaseDialog)reference);
		builder.CloseComponent();
	}

	private void BuildDialogContent(RenderTreeBuilder builder)
	{
		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "flex flex-col gap-2 pb-10 max-w-[30rem]");

		builder.OpenComponent<WelreLioLogo>(11);
		builder.AddComponentParameter(12, "ShowFullLogoOnNarrowScreens", true);
		builder.AddComponentParameter(13, "ExtraClasses", "w-[50%] mx-auto mb-4");
		builder.CloseComponent();

		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "text-center text-[110%]");
		builder.AddContent(17, Localizer.Format("UpdateDialog.VersionAvailable", _latestVersion));
		builder.CloseElement();

		if (_isPaidUpdate)
		{
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "flex flex-col gap-2 max-w-[45rem] mt-2 fa-bold");
			builder.AddContent(20, Localizer["UpdateDialog.ServicesRequired"]);
			builder.CloseElement();
		}

		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "flex flex-col gap-2 max-w-[45rem] mt-2");
		builder.AddContent(23, _releaseNotes);
		builder.CloseElement();

		// The checkbox is offered only for automatic checks, not when the user asked for the
		// update.
		if (!_isUserInitiated)
		{
			builder.OpenElement(24, "label");
			builder.AddAttribute(25, "class", "radio-check-label max-w-[45rem] mt-2");
			builder.OpenElement(26, "input");
			builder.AddAttribute(27, "type", "checkbox");
			builder.AddAttribute(28, "class", "checkbox");
			// Checked is set one way from the field; DontRemindAgainClicked flips the field on
			// each click.
			builder.AddAttribute(29, "checked", _dontRemindAgain);
			builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DontRemindAgainClicked));
			builder.CloseElement();
			builder.AddContent(31, _dontRemindAgainLabel);
			builder.CloseElement();
		}

		builder.OpenComponent<LegalNoticeWidget>(32);
		builder.CloseComponent();

		builder.CloseElement();
	}

	/// <summary>
	/// Callers cannot await this method. The fields assigned before the conversion are set
	/// synchronously, while the notes and checkbox label arrive only after the conversion finishes
	/// and then request their own render.
	/// </summary>
	public async void Setup(Version latestVersion, string title, string updateMessage, string updateButtonlabel, bool isUserInitiated, bool isPaidUpdate, Func<Task> onUpdateButtonClickedAsync)
	{
		_latestVersion = latestVersion;
		_title = title;
		_updateButtonLabel = updateButtonlabel;
		_isUserInitiated = isUserInitiated;
		_isPaidUpdate = isPaidUpdate;
		_onUpdateButtonClickedAsync = onUpdateButtonClickedAsync;
		var releaseHtml = await MarkdownConverter.ConvertMarkdownToHtml(updateMessage, null, null, null, null); 
		_releaseNotes = new MarkupString(releaseHtml);
		// Paid updates label the box as limiting reminders to free updates; free updates label it
		// as not reminding again.
		_dontRemindAgainLabel = Localizer[isPaidUpdate ? "UpdateDialog.OnlyShowFreeUpdates" : "UpdateDialog.DoNotRemindAgain"];
		await InvokeAsync(StateHasChanged);
	}

	private void DontRemindAgainClicked()
	{
		// For paid updates, ticking the box keeps automatic checks to free updates and unticking it
		// restores them for all updates, as the paid offer came from an automatic check of all updates.
		_dontRemindAgain = !_dontRemindAgain;
		if (_isPaidUpdate)
		{
			DekuStateManager.AppStateSettings.AutoUpdateCheck = _dontRemindAgain ? AutoUpdateCheck.FreeUpdatesOnly : AutoUpdateCheck.Always;
		}
		else
		{
			// For free updates, ticking stores this version as ignored, and unticking clears the
			// stored version.
			DekuStateManager.AppStateSettings.IgnoreUpdateVersion = _dontRemindAgain ? _latestVersion : null;
		}
	}

	private Task<bool> OnSubmitAsync()
	{
		if (_onUpdateButtonClickedAsync != null)
		{
			// The callback's task is not awaited; it is passed to EnableExceptionLogging with this
			// label.
			_onUpdateButtonClickedAsync().EnableExceptionLogging("UpdateDialog.OnSubmitAsync");
		}
		// The method always returns false, whether or not a callback was set.
		return Task.FromResult(false);
	}

	public void Show()
	{
		// This must follow a render; before the reference is captured, _baseDialog is null and
		// this call throws.
		_baseDialog!.Show();
	}
}
