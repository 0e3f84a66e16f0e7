/*
 * Blazor component that warns before the brains folder is changed, wrapping a BaseDialog that
 * holds warning text and two checkboxes. The submit button stays disabled until both boxes are
 * ticked, because each render derives DisableSubmitButton from _canProceed. Show and Hide first
 * clear both boxes and re-render, then forward to the BaseDialog reference captured during
 * rendering. Submitting with both boxes ticked hides the dialog and then awaits the parent's
 * OnProceed. Cancelling hides the dialog and then calls OnCancel.
 */
#pragma warning disable 1591

using System;
using System.Threading.Tasks;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Cloud.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus;
using Venus.Controls.Dialogs; 

namespace VulcanShared.Controls.Dialogs
{
	public class ChangeBrainsFolderWarningDialog : ComponentBase
	{
		#region Injected Properties

		[Inject] 
		private VenusSession VenusSession { get; set; }
		
		[Inject] 
		private IFileOpener FileOpener { get; set; }

		[Inject] 
		private ILocalizer Localizer { get; set; }

		#endregion

		#region UI Components

		/// <summary>
		/// Set by the reference capture at the end of BuildRenderTree, so it stays null until the
		/// first render; Show and Hide use ?. for that reason.
		/// </summary>
		private BaseDialog? _baseDialog;
			
		/// <summary>
		/// Both flags are bound two-way to the checkboxes below and are cleared by Reset on every
		/// Show and Hide.
		/// </summary>
		private bool _isFirstBoxChecked;
		private bool _isSecondBoxChecked;

		#endregion

		#region UI Builders

		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<BaseDialog>(0);
			__builder.AddComponentParameter(1, "Title", Localizer["ChangeBrainsFolderDialog.Title"]);
			__builder.AddComponentParameter(2, "CustomSubmitButtonLabel", Localizer["ChangeBrainsFolderDialog.Proceed"]);
			__builder.AddComponentParameter(3, "ShowSubmitButton", true);
			// The binders created on this component re-render it on each checkbox change, so this
			// value is recomputed and ticking the second box enables submit at once.
			__builder.AddComponentParameter(4, "DisableSubmitButton", !_canProceed);
			__builder.AddComponentParameter(5, "ShowCancelButton", true);
			__builder.AddComponentParameter(6, "OnSubmitAsync", new System.Func<Task<bool>>(SubmitAsync));
			__builder.AddComponentParameter(7, "OnCancel", new System.Action(Cancel));
			__builder.AddComponentParameter(8, "Settings", new BaseDialog.DialogSettings
			{
				IsFullPageWidthWhenNarrow = true,
				IsDraggable = true
			});
			__builder.AddAttribute(9, "ChildContent", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenElement(10, "div");
				__builder2.AddAttribute(11, "class", "max-w-[500px] flex flex-col gap-4");
				__builder2.OpenElement(12, "div");
				__builder2.AddAttribute(13, "class", "mb-2 flex flex-row items-start gap-2 p-4 border rounded-xl border-vapp-border");
				__builder2.AddMarkupContent(14, "<i class=\"text-2xl fa fa-triangle-exclamation text-vapp-accent-danger\"></i>\n\t\t\t");
				__builder2.OpenElement(15, "div");
				__builder2.AddContent(16, Localizer["ChangeBrainsFolderDialog.Warning1"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(17, "\n\t\t");
				__builder2.OpenElement(18, "div");
				__builder2.AddContent(19, Localizer["ChangeBrainsFolderDialog.Warning2"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(20, "\n\t\t");
				__builder2.OpenElement(21, "div");
				__builder2.AddContent(22, Localizer["ChangeBrainsFolderDialog.Warning3"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(23, "\n\t\t");
				__builder2.OpenElement(24, "div");
				__builder2.AddAttribute(25, "class", "text-vapp-accent-danger font-semibold");
				__builder2.AddContent(26, Localizer["ChangeBrainsFolderDialog.Warning4"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(27, "\n\t\n\t");
				__builder2.OpenElement(28, "div");
				__builder2.AddAttribute(29, "class", "py-4 flex flex-col gap-4");

				__builder2.OpenElement(30, "label");
				__builder2.AddAttribute(31, "class", "radio-check-label");
				__builder2.OpenElement(32, "input");
				__builder2.AddAttribute(33, "type", "checkbox");
				__builder2.AddAttribute(34, "class", "checkbox");
				// The checked state comes from the field, and the binder writes the new bool back
				// on change; SetUpdatesAttributeName tells the renderer that "checked" is the
				// attribute the event updates.
				__builder2.AddAttribute(35, "checked", BindConverter.FormatValue(_isFirstBoxChecked));
				__builder2.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this,
					new System.Action<bool>(value => _isFirstBoxChecked = value), _isFirstBoxChecked));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(37, "\n\t\t\t");
				__builder2.AddContent(38, Localizer["ChangeBrainsFolderDialog.FirstCheckboxLabel"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(39, "\n\t\t");

				__builder2.OpenElement(40, "label");
				__builder2.AddAttribute(41, "class", "radio-check-label");
				__builder2.OpenElement(42, "input");
				__builder2.AddAttribute(43, "type", "checkbox");
				__builder2.AddAttribute(44, "class", "checkbox");
				__builder2.AddAttribute(45, "checked", BindConverter.FormatValue(_isSecondBoxChecked));
				__builder2.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this,
					new System.Action<bool>(value => _isSecondBoxChecked = value), _isSecondBoxChecked));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(47, "\n\t\t\t");
				__builder2.AddContent(48, Localizer["ChangeBrainsFolderDialog.SecondCheckboxLabel"]);
				__builder2.CloseElement();

				__builder2.CloseElement();
			}));
			__builder.AddComponentReferenceCapture(49, (__value) => _baseDialog = (BaseDialog)__value);
			__builder.CloseComponent();
		}

		#endregion

		#region Parameters

		[Parameter]
		public Func<Task>? OnProceed { get; set;  }
		
		[Parameter]
		public System.Action? OnCancel { get; set;  }

		#endregion
		
		#region Computed Properties

		/// <summary>
		/// True only when both boxes are ticked; for example, first ticked and second not gives
		/// false, so submit stays disabled.
		/// </summary>
		private bool _canProceed
		{
			get
			{
				return _isFirstBoxChecked && _isSecondBoxChecked;
			}
		}

		#endregion
		
		#region Show/Hide Methods
		
		public void Show()
		{
			// Reset runs before StateHasChanged, so the dialog opens with both boxes unticked and
			// submit disabled, even if it was last closed with them ticked.
			Reset();
			StateHasChanged();
			_baseDialog?.Show();
		}
		
		public void Hide()
		{
			Reset();
			StateHasChanged();
			_baseDialog?.Hide();
		}
		
		/// <summary>
		/// Hide runs before the parent is notified, so the checkboxes are already cleared when
		/// OnCancel runs.
		/// </summary>
		private void Cancel()
		{
			Hide();
			OnCancel?.Invoke();
		}

		#endregion

		#region Submitting

		/// <summary>
		/// Returns true in every case. If the boxes are not both ticked, or OnProceed is null,
		/// nothing is hidden and nothing is called.
		/// </summary>
		private async Task<bool> SubmitAsync()
		{
			if (_canProceed)
			{
				if (OnProceed != null)
				{
					// The dialog closes and resets before the parent's work starts, not after the
					// awaited OnProceed completes.
					Hide();
					await OnProceed();
				}
			}

			return true;
		}

		#endregion
		
		#region Helpers

		/// <summary>
		/// This is the only place the checkbox flags are set back to false.
		/// </summary>
		private void Reset()
		{
			_isFirstBoxChecked = false;
			_isSecondBoxChecked = false;
		}

		#endregion
	}
}
