/*
 * Dialog that adds the thoughts related to the active thought to the current selection, or removes
 * them from it. The render tree builds a BaseDialog with three controls: a radio pair for add or
 * remove, a drop-down for how many clicks away to look, and checkboxes for direction and for which
 * kinds of thought to include. Each control writes straight into a private field. On submit,
 * OnSubmitAsync passes those fields and the active thought's id to the brain context. It then
 * merges the returned ids into the current selection, or subtracts them from it, and hands the new
 * list back to the interaction context. Callers open the dialog through Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs
{
	public class SelectRelatedDialog : VenusComponentBase
	{
		[Inject]
		private WelreLio.Sys.ILocalizer Localizer { get; set; }
		/// <summary>
		/// Upper bound of the distance drop-down. Because every value from 1 to 20 formats with
		/// "N0" without a group separator, SetClicksAway can read each one back with int.Parse. A
		/// bound of 1000 or more would produce entries such as "1,000" in cultures that group
		/// digits, and int.Parse with default styles cannot read those back.
		/// </summary>
		private const int MAX_DISTANCE = 20;

		/// <summary>
		/// Must be supplied by an ancestor cascade. The brain context, the active thought and the
		/// selection are all read and written through it.
		/// </summary>
		[CascadingParameter]
		public IInteractionContext InteractionContext { get; set; }

		/// <summary>
		/// Assigned by the component reference capture during rendering, so it stays null until the
		/// dialog has rendered once.
		/// </summary>
		private BaseDialog _baseDialog;
		/// <summary>
		/// True means add mode and false means remove mode. Both radio buttons take their checked
		/// state from this single field.
		/// </summary>
		private bool _isAdd = true;
		/// <summary>
		/// Together with _parentDir and _jumpDir, selects which link directions are followed. By
		/// default only children are followed.
		/// </summary>
		private bool _childDir = true;
		private bool _parentDir = false;
		private bool _jumpDir = false;
		/// <summary>
		/// This flag and the three include flags below are passed unchanged to
		/// GetRelatedThoughtIdsAsync.
		/// </summary>
		private bool _excludeThoughtsWithOtherParents = false;
		private bool _includeActive = true;
		private bool _includeTags = false;
		private bool _includeTypes = false;
		/// <summary>
		/// Starts at 1, which matches the first entry of DistanceList. It is shown as the
		/// drop-down's label.
		/// </summary>
		private int _distance = 1;

		/// <summary>
		/// The strings "1" through "20" offered by the distance drop-down, filled by Initialize.
		/// </summary>
		private List<string> DistanceList;

		/// <summary>
		/// Shortcut that reads through the cascading InteractionContext, so it needs that parameter
		/// to be set.
		/// </summary>
		private WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;

		/// <summary>
		/// Rebuilds the dialog markup on every render. The integer arguments are Blazor sequence
		/// numbers. Each must stay fixed for its call site so the diff can match elements between
		/// renders, so keep them unique and in increasing order when inserting controls.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
			__builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Localizer["SelectRelatedDialog.Title"]));
			__builder.AddComponentParameter(2, "ShowSubmitButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
			__builder.AddComponentParameter(3, "ShowCancelButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
			// Handing OnSubmitAsync in as a callback lets BaseDialog decide when it runs. Its bool
			// result goes back to BaseDialog.
			__builder.AddComponentParameter(4, "OnSubmitAsync", (object)new Func<Task<bool>>(OnSubmitAsync));
			__builder.AddComponentParameter(5, "Settings", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BaseDialog.DialogSettings>(new BaseDialog.DialogSettings()
			{
				IsDraggable = true,
				IsFullPageWidthWhenNarrow = true
			}));
			// Everything in this fragment is the dialog body: a scrollable column capped at 70vh,
			// holding three sections.
			__builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
			__builder2.OpenElement(7, "div");
			__builder2.AddAttribute(8, "class", "overflow-y-auto");
			__builder2.AddAttribute(9, "style", "max-height:70vh;");
			__builder2.OpenElement(10, "div");
			__builder2.AddAttribute(11, "class", "flex flex-col gap-4");
			__builder2.OpenElement(12, "div");
			__builder2.AddAttribute(13, "class", "flex flex-col gap-2");
			__builder2.OpenElement(14, "div");
			__builder2.AddAttribute(15, "class", "text-lg font-bold");
			__builder2.AddContent(16, Localizer["SelectRelatedDialog.RelatedThoughts"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(17, "\n\t\t\t\t");
			__builder2.OpenElement(18, "div");
			__builder2.AddAttribute(19, "class", "pl-2 sm:pl-6");
			__builder2.OpenElement(20, "label");
			__builder2.AddAttribute(21, "class", "radio-check-label");
			__builder2.OpenElement(22, "input");
			__builder2.AddAttribute(23, "type", "radio");
			__builder2.AddAttribute(24, "value", "true");
			// Neither radio is bound directly. Each reflects _isAdd, and both send their value
			// attribute, "true" or "false", to CheckForValidInputAndSetValue.
			__builder2.AddAttribute(25, "checked", (object)_isAdd);
			__builder2.AddAttribute(26, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(CheckForValidInputAndSetValue)));
			__builder2.CloseElement();
			__builder2.AddContent(27, Localizer["SelectRelatedDialog.AddToSelection"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(28, "\n\t\t\t\t\t");
			__builder2.OpenElement(29, "label");
			__builder2.AddAttribute(30, "class", "radio-check-label");
			__builder2.OpenElement(31, "input");
			__builder2.AddAttribute(32, "type", "radio");
			__builder2.AddAttribute(33, "value", "false");
			__builder2.AddAttribute(34, "checked", (object)(!_isAdd));
			__builder2.AddAttribute(35, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(CheckForValidInputAndSetValue)));
			__builder2.CloseElement();
			__builder2.AddContent(36, Localizer["SelectRelatedDialog.RemoveFromSelection"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(37, "\n\t\t\t\t");
			__builder2.OpenElement(38, "div");
			__builder2.AddAttribute(39, "class", "pl-2 sm:pl-6");
			__builder2.AddContent(40, Localizer["SelectRelatedDialog.UpTo"]);
			__builder2.AddMarkupContent(41, "\n\t\t\t\t\t");
			__builder2.OpenComponent<Venus.Controls.SelectDropDownControl>(42);
			// Formats the label with the same "N0" format as the items, so the label text matches
			// the chosen entry.
			__builder2.AddComponentParameter(43, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_distance.ToString("N0")));
			__builder2.AddComponentParameter(44, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(DistanceList));
			// A click on an entry passes the entry's text, for example "5", to SetClicksAway.
			__builder2.AddComponentParameter(45, "OnItemClickedAsync", (object)new Func<string, Task>(SetClicksAway));
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(46, "\n\t\t\t\t\t");
			__builder2.AddContent(47, Localizer["SelectRelatedDialog.ClicksAway"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(48, "\n\t\t\t");
			__builder2.OpenElement(49, "div");
			__builder2.AddAttribute(50, "class", "flex flex-col gap-2");
			__builder2.OpenElement(51, "div");
			__builder2.AddAttribute(52, "class", "text-lg font-bold");
			__builder2.AddContent(53, Localizer["SelectRelatedDialog.Direction"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(54, "\n\t\t\t\t");
			__builder2.OpenElement(55, "div");
			__builder2.AddAttribute(56, "class", "flex flex-col gap-1 pl-2 sm:pl-6 ");
			__builder2.OpenElement(57, "label");
			__builder2.AddAttribute(58, "class", "radio-check-label");
			__builder2.OpenElement(59, "input");
			__builder2.AddAttribute(60, "type", "checkbox");
			__builder2.AddAttribute(61, "class", "checkbox");
			// Two-way binding: FormatValue renders the field, CreateBinder writes the new bool
			// back into the field on change, and SetUpdatesAttributeName tells the renderer that
			// the browser updates "checked" itself.
			__builder2.AddAttribute(62, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_childDir));
			__builder2.AddAttribute(63, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _childDir = __value, _childDir));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(64, Localizer["SelectRelatedDialog.ChildThoughts"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(65, "\n\t\t\t\t\t");
			__builder2.OpenElement(66, "label");
			__builder2.AddAttribute(67, "class", "radio-check-label");
			__builder2.OpenElement(68, "input");
			__builder2.AddAttribute(69, "type", "checkbox");
			__builder2.AddAttribute(70, "class", "checkbox");
			__builder2.AddAttribute(71, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_parentDir));
			__builder2.AddAttribute(72, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _parentDir = __value, _parentDir));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(73, Localizer["SelectRelatedDialog.ParentThoughts"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(74, "\n\t\t\t\t\t");
			__builder2.OpenElement(75, "label");
			__builder2.AddAttribute(76, "class", "radio-check-label");
			__builder2.OpenElement(77, "input");
			__builder2.AddAttribute(78, "type", "checkbox");
			__builder2.AddAttribute(79, "class", "checkbox");
			__builder2.AddAttribute(80, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_jumpDir));
			__builder2.AddAttribute(81, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _jumpDir = __value, _jumpDir));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(82, Localizer["SelectRelatedDialog.JumpThoughts"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(83, "\n\t\t\t\t\t");
			__builder2.OpenElement(84, "label");
			__builder2.AddAttribute(85, "class", "radio-check-label");
			__builder2.OpenElement(86, "input");
			__builder2.AddAttribute(87, "type", "checkbox");
			__builder2.AddAttribute(88, "class", "checkbox");
			__builder2.AddAttribute(89, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_excludeThoughtsWithOtherParents));
			__builder2.AddAttribute(90, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _excludeThoughtsWithOtherParents = __value, _excludeThoughtsWithOtherParents));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(91, Localizer["SelectRelatedDialog.ExcludeThoughtsWithOtherParents"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(92, "\n\t\t\t");
			__builder2.OpenElement(93, "div");
			__builder2.AddAttribute(94, "class", "flex flex-col gap-2");
			__builder2.OpenElement(95, "div");
			__builder2.AddAttribute(96, "class", "text-lg font-bold");
			__builder2.AddContent(97, Localizer["SelectRelatedDialog.Include"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(98, "\n\t\t\t\t");
			__builder2.OpenElement(99, "div");
			__builder2.AddAttribute(100, "class", "flex flex-col gap-1 pl-2 sm:pl-6 ");
			__builder2.OpenElement(101, "label");
			__builder2.AddAttribute(102, "class", "radio-check-label");
			__builder2.OpenElement(103, "input");
			__builder2.AddAttribute(104, "type", "checkbox");
			__builder2.AddAttribute(105, "class", "checkbox");
			__builder2.AddAttribute(106, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_includeActive));
			__builder2.AddAttribute(107, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _includeActive = __value, _includeActive));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(108, Localizer["SelectRelatedDialog.ActiveThought"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(109, "\n\t\t\t\t\t");
			__builder2.OpenElement(110, "label");
			__builder2.AddAttribute(111, "class", "radio-check-label");
			__builder2.OpenElement(112, "input");
			__builder2.AddAttribute(113, "type", "checkbox");
			__builder2.AddAttribute(114, "class", "checkbox");
			// The Types checkbox is rendered before Tags, but OnSubmitAsync passes _includeTags
			// before _includeTypes. Match these flags by name, not by position.
			__builder2.AddAttribute(115, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_includeTypes));
			__builder2.AddAttribute(116, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _includeTypes = __value, _includeTypes));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(117, Localizer["SelectRelatedDialog.Types"]);
			__builder2.CloseElement();
			__builder2.AddMarkupContent(118, "\n\t\t\t\t\t");
			__builder2.OpenElement(119, "label");
			__builder2.AddAttribute(120, "class", "radio-check-label");
			__builder2.OpenElement(121, "input");
			__builder2.AddAttribute(122, "type", "checkbox");
			__builder2.AddAttribute(123, "class", "checkbox");
			__builder2.AddAttribute(124, "checked", (object)Microsoft.AspNetCore.Components.BindConverter.FormatValue(_includeTags));
			__builder2.AddAttribute(125, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>((object)this, __value => _includeTags = __value, _includeTags));
			__builder2.SetUpdatesAttributeName("checked");
			__builder2.CloseElement();
			__builder2.AddContent(126, Localizer["SelectRelatedDialog.Tags"]);
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.CloseElement();
			}));
			// Stores the BaseDialog instance so that Show can call into it.
			__builder.AddComponentReferenceCapture(127, __value => _baseDialog = (Venus.Controls.Dialogs.BaseDialog)__value);
			__builder.CloseComponent();
		}

		/// <summary>
		/// Depends on _baseDialog, which the reference capture sets only after the first render, so
		/// it cannot be called before then.
		/// </summary>
		public void Show()
		{
			_baseDialog.Show();
		}

		/// <summary>
		/// Fills DistanceList with 1 through MAX_DISTANCE, formatted with "N0". With the current
		/// bound, i = 7 gives "7".
		/// </summary>
		protected override void Initialize()
		{
			DistanceList = new List<string>();
			for (int i = 1; i <= MAX_DISTANCE; i++)
			{
				DistanceList.Add(i.ToString("N0"));
			}
		}

		private async Task<bool> OnSubmitAsync()
		{
			// Collects the ids related to the active thought, using every option the user set. The
			// argument order must match the method's parameters: tags come before types here.
			var related = await BrainContext.GetRelatedThoughtIdsAsync(BrainContext.ActiveThought.Id, _childDir, _parentDir, _jumpDir, _excludeThoughtsWithOtherParents, _includeActive, _includeTags, _includeTypes, _distance);
			// The list keeps the current selection's order and receives the edits, while the set
			// gives fast membership checks. The set is built before any edit and is not updated
			// afterwards.
			var currentList = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
			var currentSet = new HashSet<Guid>(currentList);

			// Example: with selection [A, B] and related [B, C], add mode yields [A, B, C] and
			// remove mode yields [A].
			if (_isAdd)
			{
				foreach (var id in related)
				{
					if (!currentSet.Contains(id))
					{
						// New ids are appended after the existing ones, so the previously selected
						// thoughts keep their positions.
						currentList.Add(id);
					}
				}
			}
			else
			{
				foreach (var id in related)
				{
					if (currentSet.Contains(id))
					{
						// Only ids present in the original selection are removed. Related ids that
						// were never selected are ignored.
						currentList.Remove(id);
					}
				}
			}

			// Replaces the whole selection with the edited list in one call, rather than adding or
			// removing thoughts one by one.
			await InteractionContext.SetSelectedThoughtIdsAsync(currentList, true);
			return false;
		}

		private Task SetClicksAway(string val)
		{
			// The value comes from a DistanceList entry. Example: "12" becomes 12, which then goes
			// to GetRelatedThoughtIdsAsync as the distance.
			_distance = int.Parse(val);
			// Requests a re-render so the drop-down label shows the new distance.
			StateHasChanged();
			return Task.CompletedTask;
		}

		private void CheckForValidInputAndSetValue(ChangeEventArgs eventArgs)
		{
			// Turns the radio's value attribute back into a bool. The add radio gives "true",
			// which sets add mode, and the remove radio gives "false", which sets remove mode.
			_isAdd = bool.Parse(eventArgs.Value.ToString());
		}
	}
}
