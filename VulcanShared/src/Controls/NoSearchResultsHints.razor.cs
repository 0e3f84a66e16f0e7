/*
 * Renders a "no results found" hint with clickable links. A create link is shown in both branches
 * and calls the search input control's create-button activation. When the current tab isn't All
 * and more results exist on another tab, a second link follows that switches between this-brain
 * and other-brain results through the parent's tab callback. SearchInputControl must be set before
 * rendering, because both create links dereference it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using VulcanShared.Dialogs;

namespace VulcanShared.Controls
{
	public class NoSearchResultsHints : ComponentBase
	{
		private const string LinkClass = "text-vapp-accent-primary cursor-pointer";

		#region Injections/Properties:
		[Inject]
		private WelreLio.Sys.ILocalizer Localizer { get; set; }

		[Parameter]
		public SearchInputControl? SearchInputControl { get; set; }
		[Parameter]
		public EventCallback<SearchResultTypeTab> OnTabSelectedCallback { get; set; }
		#endregion Injections/Properties

		#region Parameters:
		[Parameter]
		public SearchResultTypeTab CurrentSearchResultTypeTab { get; set; }

		[Parameter]
		public bool MoreResultsOnOtherTab { get; set; }
		#endregion Parameters

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Each branch uses its own range of sequence numbers, so Blazor's diffing treats the
			// two layouts as different elements.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "text-vapp-text-secondary pl-2 mb-2 text-[80%]");

			builder.OpenElement(2, "span");
			builder.AddContent(3, Localizer["SearchOutput.NoResultsFound", 0]);
			builder.AddContent(4, "\u00A0");
			builder.CloseElement();

			// True on the All tab or when no other tab has more results. For example, This_Brain
			// with MoreResultsOnOtherTab false shows only the create link, ending in a period.
			bool onlyCreate = CurrentSearchResultTypeTab == SearchResultTypeTab.All || !MoreResultsOnOtherTab;
			if (onlyCreate)
			{
				builder.OpenElement(5, "span");
				builder.AddAttribute(6, "class", LinkClass);
				builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchInputControl!.ActivateCreateButtonAsync));
				builder.AddContent(8, Localizer["SearchOutput.CreateAThought", 0] + ".");
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(9, "span");
				builder.AddAttribute(10, "class", LinkClass);
				builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchInputControl!.ActivateCreateButtonAsync));
				// Ends with a space instead of a period, because the "or" text and the switch link
				// continue the sentence.
				builder.AddContent(12, Localizer["SearchOutput.CreateAThought", 0] + " ");
				builder.CloseElement();

				builder.AddMarkupContent(13, "\n\t\t");
				builder.OpenElement(14, "span");
				builder.AddContent(15, Localizer["SearchOutput.Or", 0]);
				builder.CloseElement();

				builder.AddMarkupContent(16, "\n\t\t");
				builder.OpenElement(17, "span");
				builder.AddAttribute(18, "class", LinkClass);
				builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSearchOtherBrainClickedAsync));
				// Names the opposite tab: on This_Brain it offers other brains, and on any other
				// tab it offers this brain.
				string switchText = CurrentSearchResultTypeTab == SearchResultTypeTab.This_Brain
					? Localizer["SearchOutput.SearchOtherBrains", 0]
					: Localizer["SearchOutput.SearchThisBrain", 0];
				builder.AddContent(20, switchText);
				builder.AddContent(21, ".");
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		/// <summary>
		/// Only reachable when the tab isn't All, so any tab other than This_Brain maps back to
		/// This_Brain.
		/// </summary>
		async Task OnSearchOtherBrainClickedAsync()
		{
			if (CurrentSearchResultTypeTab == SearchResultTypeTab.This_Brain)
				await OnTabSelectedCallback.InvokeAsync(SearchResultTypeTab.Other_Brain);
			else
				await OnTabSelectedCallback.InvokeAsync(SearchResultTypeTab.This_Brain);
		}
	}
}
