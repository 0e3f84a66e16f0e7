/*
 * Wraps a SimpleTextInputDialog that asks for an email address and adds a dropdown of organization
 * user emails below the input. Input counts as valid only when WelreLio.Sys.Utils.IsEmail returns
 * true for it. Picking a dropdown item hands that email to the inner dialog through the captured
 * _dialog reference. On submit the inner dialog is hidden first, and then the optional
 * OnSubmitAsync callback receives the value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelreLio.Sys;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

public class AddUserToTeamBrainLicenseDialog : ComponentBase
{
	[Inject]
	private ILocalizer Localizer { get; set; }

	[Parameter]
	public List<string> OrganizationUserEmails { get; set; }

	[Parameter]
	public Func<string, Task> OnSubmitAsync { get; set; }

	/// <summary>
	/// Set only by the reference capture in BuildRenderTree, so it stays null until this component
	/// has rendered once. Show, SubmitAsync and the dropdown handler all depend on that first
	/// render.
	/// </summary>
	private SimpleTextInputDialog _dialog;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<SimpleTextInputDialog>(0);
		builder.AddComponentParameter(1, "Title", Localizer["SelectUserByEmailDialog.Title"]);
		builder.AddComponentParameter(2, "Description", Localizer["SelectUserByEmailDialog.Description"]);
		builder.AddComponentParameter(3, "Placeholder", Localizer["SelectUserByEmailDialog.Placeholder"]);
		builder.AddComponentParameter(4, "CheckForValidInputCallback", (Func<string, bool>)(address => WelreLio.Sys.Utils.IsEmail(address)));
		builder.AddComponentParameter(5, "CustomRenderFragment", _selectUserFromOrganizationRenderFragment);
		builder.AddComponentParameter(6, "OnSubmitAsync", (Func<string, Task>)SubmitAsync);
		builder.AddComponentReferenceCapture(7, value => _dialog = (SimpleTextInputDialog)value);
		builder.CloseComponent();
	}

	/// <summary>
	/// Builds a new fragment on every read and passes it to the inner dialog as
	/// CustomRenderFragment, so OrganizationUserEmails is read each time the fragment renders.
	/// </summary>
	private RenderFragment _selectUserFromOrganizationRenderFragment => builder =>
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "flex flex-col mt-2");
		{
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "text-sm py-2");
			{
				builder.AddContent(4, Localizer["AddUserToTeamBrainLicenseDialog.SelectFromOrganization"]);
			}
			builder.CloseElement();
			builder.AddMarkupContent(5, "\n\t\t\t");

			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "p-2");
			{
				builder.OpenComponent<SelectDropDownControl>(8);
				builder.AddComponentParameter(9, "Class", "py-1");
				builder.AddComponentParameter(10, "Label", Localizer["AddUserToTeamBrainLicenseDialog.SelectAUser"]);
				builder.AddComponentParameter(11, "Items", OrganizationUserEmails);
				builder.AddComponentParameter(12, "OnItemClickedAsync", (Func<string, Task>)(val =>
				{
					// Hands the chosen email to the inner dialog through ChangeValue. Nothing is
					// submitted here, so OnSubmitAsync runs only through the dialog's own submit
					// path.
					_dialog.ChangeValue(val);
					return Task.CompletedTask;
				}));

				builder.CloseComponent();
			}
			builder.CloseElement();
		}
		builder.CloseElement();
	};

	private async Task SubmitAsync(string val)
	{
		// Hides before awaiting the callback, so the dialog closes even if OnSubmitAsync is slow
		// or throws.
		_dialog.Hide();

		// A null callback is allowed; in that case submitting only closes the dialog.
		if (OnSubmitAsync is not null)
			await OnSubmitAsync(val);
	}

	public void Show()
	{
		_dialog.Show();
	}
}
