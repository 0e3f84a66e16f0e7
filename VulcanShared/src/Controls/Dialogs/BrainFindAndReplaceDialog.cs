/*
 * Runs a two-step find and replace over one brain's thought names, thought labels, link labels or
 * attachment locations: first a preview computed by the brain context, then an apply step that
 * sends only the preview rows whose status is Normal. Show fetches the brain context, rebuilds the
 * search-type options and resets the form. Every edit to a query input discards the current
 * preview through ResetPreview, so Replace always works on results that match the form as it
 * stands. Preview and Replace each set a busy flag, call the context, report exceptions as
 * notifications, and re-render in a finally block. Whole-word and regex modes exclude each other,
 * and a regex is syntax-checked on each edit before searching is allowed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Control;
using VulcanShared.Model;

using FindAndReplaceType = WelreLio.Core.Model.FindAndReplaceType;

namespace VulcanShared.Controls.Dialogs
{
    /// <summary>
    /// The component takes no parameters and is opened through Show; Show and Close both use
    /// _baseDialog, which is set only after this component has rendered once.
    /// </summary>
    public class BrainFindAndReplaceDialog : VenusComponentBase
	{
		#region Controls

		/// <summary>
		/// Set by the component reference capture at the end of BuildRenderTree, so it is null
		/// until the first render has completed.
		/// </summary>
		private BaseDialog _baseDialog;
		/// <summary>
		/// Captured from the find input and focused by OnAfterRenderAsync.
		/// </summary>
		private ElementReference FindInputRef;
		private ElementReference ReplaceInputRef;

		#endregion

		#region UI Fields

		/// <summary>
		/// Bound to the find input. Each edit re-runs regex validation and clears any preview, and
		/// text that is empty or only whitespace keeps CanSearch false.
		/// </summary>
		private string FindText = "";
		private string ReplaceText = "";
		/// <summary>
		/// Case-insensitive matching is on by default. WholeWord and UseRegex start off, and
		/// OnWholeWordToggled and OnRegexToggled keep them from both being true.
		/// </summary>
		private bool IgnoreCase = true;
		private bool WholeWord = false;
		private bool UseRegex = false;
		/// <summary>
		/// Chosen through the select control; a change goes through _searchTypeMap and resets the
		/// preview.
		/// </summary>
		private FindAndReplaceType SearchType = FindAndReplaceType.ThoughtName;
		/// <summary>
		/// Show sets this to true whenever thoughts are selected at the moment the dialog opens.
		/// </summary>
		private bool OnlyInSelectedThoughts = false;

		/// <summary>
		/// IsSearching covers a running Preview and IsReplacing a running Replace; while either is
		/// set, CanSearch is false and the spinner area is rendered.
		/// </summary>
		private bool IsSearching = false;
		private bool IsReplacing = false;
		/// <summary>
		/// Feed the "processed of total" text and the progress bar during Replace. TotalCount is
		/// the number of Normal rows being applied, and ProcessedCount is rebuilt from percentages
		/// in UpdateProgress.
		/// </summary>
		private int ProcessedCount = 0;
		private int TotalCount = 0;
		/// <summary>
		/// Holds the parser's exception message while UseRegex is on and FindText fails to parse. A
		/// nonempty value reddens the input border, shows below the input and blocks CanSearch.
		/// </summary>
		private string RegexErrorMessage = "";

		/// <summary>
		/// Null means no preview exists since the last reset. An empty list means the last preview
		/// found nothing, which renders the no-matches text.
		/// </summary>
		private List<FindAndReplaceResult> PreviewResults = null;

		/// <summary>
		/// These two are kept in step. _searchTypeOptions lists the localized labels in display
		/// order for the select control, and _searchTypeMap turns a chosen label back into its
		/// type. InitializeSearchTypeOptions rebuilds both on each Show.
		/// </summary>
		private List<string> _searchTypeOptions = new();
		private Dictionary<string, FindAndReplaceType> _searchTypeMap = new();

		#endregion

		#region Inject

		[Inject]
		private BrainPageLocator BrainPageLocator { get; set; }

		[Inject]
		private VulcanClientInfo ClientInfo { get; set; }

		[Inject]
		private ShortUseBrainContextCache ShortUseBrainContextCache { get; set; }

		[Inject]
		private ILocalizer Localizer { get; set; }

		#endregion

		#region Private Fields

		/// <summary>
		/// Both are replaced on each Show. _brainContext is null when the cache cannot supply a
		/// context, and Show then returns before opening the dialog.
		/// </summary>
		private ExtendedBrainInfo _brain;
		private WelreLio.Client.BrainContext _brainContext;
		/// <summary>
		/// Set in Show and cleared in Close; OnAfterRenderAsync reads it to decide whether to focus
		/// the find input.
		/// </summary>
		private bool _isVisible;
		/// <summary>
		/// True only after a Preview succeeds. It swaps the Preview and Cancel buttons for Replace
		/// and Reset, and it makes ResetPreview discard the results on any later form edit.
		/// </summary>
		private bool _isPreviewMode = false;

		#endregion

		#region Branch Building

		/// <summary>
		/// Renders, from top to bottom: the find input with its regex error, the search-in select,
		/// the replace input beside the option checkboxes, then the preview table or no-matches
		/// text, the busy indicator, the warning banner and the button row. The sequence numbers
		/// passed to the builder must stay fixed for each element so that diffing between renders
		/// matches elements correctly.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<BaseDialog>(0);
			__builder.AddComponentParameter(1, "Title", (object)(string)Localizer["BrainFindAndReplace.Title"]);
			__builder.AddComponentParameter(2, "Settings", (object)(BaseDialog.DialogSettings)new BaseDialog.DialogSettings()
			{
				IsFullPageWidthWhenNarrow = true,
				IsDraggable = true,
			});
			__builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
			{
				__builder2.OpenElement(4, "div");
				__builder2.AddAttribute(5, "class", "fields w-[800px] max-w-full sm:max-w-[calc(100vw-5rem)]");
				__builder2.OpenElement(6, "div");
				__builder2.AddAttribute(7, "class", "flex gap-4");
				__builder2.OpenElement(8, "div");
				__builder2.AddAttribute(9, "class", "flex-1");
				__builder2.OpenElement(10, "div");
				__builder2.AddAttribute(11, "class", "text-sm mb-1");
				__builder2.AddContent(12, Localizer["BrainFindAndReplace.FindLabel"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(13, "\n\t\t\t\t");
				__builder2.OpenElement(14, "input");
				__builder2.AddAttribute(15, "type", "text");
				// The red border appears exactly when a regex error message is present, matching
				// the error text rendered just below.
				__builder2.AddAttribute(16, "class", "text-input " + (!string.IsNullOrEmpty(RegexErrorMessage) ? "border-[#ff0000] focus:border-[#ff0000]" : ""));
				__builder2.AddAttribute(17, "placeholder", Localizer["BrainFindAndReplace.FindPlaceholder"]);
				__builder2.AddAttribute(18, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
				__builder2.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>((object)this, OnFindInputKeydown));
				__builder2.AddAttribute(20, "value", BindConverter.FormatValue(FindText));
				// The binder writes FindText before OnFindTextChanged runs, so validation always
				// sees the text just typed.
				__builder2.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, __value => { FindText = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnFindTextChanged); }, FindText));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.AddElementReferenceCapture(22, __value => FindInputRef = __value);
				__builder2.CloseElement();
				if (!string.IsNullOrEmpty(RegexErrorMessage))
				{
					__builder2.OpenElement(23, "div");
					__builder2.AddAttribute(24, "class", "text-xs text-vapp-accent-danger mt-1");
					__builder2.AddContent(25, RegexErrorMessage);
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
				__builder2.AddMarkupContent(26, "\n\t\t\t");
				__builder2.OpenElement(27, "div");
				__builder2.AddAttribute(28, "class", "w-64");
				__builder2.OpenElement(29, "div");
				__builder2.AddAttribute(30, "class", "text-sm mb-1");
				__builder2.AddContent(31, Localizer["BrainFindAndReplace.SearchIn"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(32, "\n\t\t\t\t");
				__builder2.OpenComponent<BasicSelectControl>(33);
				__builder2.AddComponentParameter(34, "Options", (object)_searchTypeOptions);
				// InitialValue is derived from SearchType on each render, so after a change the
				// select shows the label that OnSearchTypeSelectionChanged mapped back.
				__builder2.AddComponentParameter(35, "InitialValue", (object)GetSearchTypeDisplayText(SearchType));
				__builder2.AddComponentParameter(36, "OnChange", (object)EventCallback.Factory.Create<string>((object)this, OnSearchTypeSelectionChanged));
				__builder2.CloseComponent();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(37, "\n\n\t\t\n\t\t");
				__builder2.OpenElement(38, "div");
				__builder2.AddAttribute(39, "class", "flex gap-4");
				__builder2.OpenElement(40, "div");
				__builder2.AddAttribute(41, "class", "flex-1");
				__builder2.OpenElement(42, "div");
				__builder2.AddAttribute(43, "class", "text-sm mb-1");
				__builder2.AddContent(44, Localizer["BrainFindAndReplace.ReplaceLabel"]);
				__builder2.CloseElement();
				__builder2.AddMarkupContent(45, "\n\t\t\t\t");
				__builder2.OpenElement(46, "input");
				__builder2.AddAttribute(47, "type", "text");
				__builder2.AddAttribute(48, "class", "text-input");
				__builder2.AddAttribute(49, "placeholder", Localizer["BrainFindAndReplace.ReplacePlaceholder"]);
				__builder2.AddAttribute(50, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
				__builder2.AddAttribute(51, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>((object)this, OnReplaceInputKeydown));
				__builder2.AddAttribute(52, "value", BindConverter.FormatValue(ReplaceText));
				// An edit to the replacement text only resets the preview; it gets no validation
				// because Preview passes it through unchanged.
				__builder2.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, __value => { ReplaceText = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(ResetPreview); }, ReplaceText));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.AddElementReferenceCapture(54, __value => ReplaceInputRef = __value);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(55, "\n\t\t\t");
				__builder2.OpenElement(56, "div");
				__builder2.AddAttribute(57, "class", "w-64");
				__builder2.OpenElement(58, "div");
				__builder2.AddAttribute(59, "class", "flex flex-col gap-2 mt-6");
				__builder2.OpenElement(60, "label");
				__builder2.AddAttribute(61, "class", "flex items-center gap-2 cursor-pointer");
				__builder2.OpenElement(62, "input");
				__builder2.AddAttribute(63, "type", "checkbox");
				__builder2.AddAttribute(64, "class", "w-4 h-4 text-vapp-accent-primary bg-vapp-surface-2 border-vapp-border rounded focus:ring-vapp-accent-primary");
				__builder2.AddAttribute(65, "checked", BindConverter.FormatValue(IgnoreCase));
				__builder2.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, __value => { IgnoreCase = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(ResetPreview); }, IgnoreCase));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(67, "\n\t\t\t\t\t\t");
				__builder2.OpenElement(68, "span");
				__builder2.AddAttribute(69, "class", "text-sm text-vapp-text-primary");
				__builder2.AddContent(70, Localizer["BrainFindAndReplace.IgnoreCase"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(71, "\n\t\t\t\t\t");
				__builder2.OpenElement(72, "label");
				// Whole word is greyed out and disabled while regex is on. The regex option below
				// is disabled in the same way while whole word is on, and the toggle handlers also
				// clear the other flag.
				__builder2.AddAttribute(73, "class", "flex items-center gap-2 cursor-pointer " + (UseRegex ? "opacity-50 pointer-events-none" : ""));
				__builder2.OpenElement(74, "input");
				__builder2.AddAttribute(75, "type", "checkbox");
				__builder2.AddAttribute(76, "disabled", UseRegex);
				__builder2.AddAttribute(77, "class", "w-4 h-4 text-vapp-accent-primary bg-vapp-surface-2 border-vapp-border rounded focus:ring-vapp-accent-primary");
				__builder2.AddAttribute(78, "checked", BindConverter.FormatValue(WholeWord));
				__builder2.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, __value => { WholeWord = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnWholeWordToggled); }, WholeWord));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(80, "\n\t\t\t\t\t\t");
				__builder2.OpenElement(81, "span");
				__builder2.AddAttribute(82, "class", "text-sm text-vapp-text-primary");
				__builder2.AddContent(83, Localizer["BrainFindAndReplace.WholeWord"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(84, "\n\t\t\t\t\t");
				__builder2.OpenElement(85, "label");
				__builder2.AddAttribute(86, "class", "flex items-center gap-2 cursor-pointer " + (WholeWord ? "opacity-50 pointer-events-none" : ""));
				__builder2.OpenElement(87, "input");
				__builder2.AddAttribute(88, "type", "checkbox");
				__builder2.AddAttribute(89, "disabled", WholeWord);
				__builder2.AddAttribute(90, "class", "w-4 h-4 text-vapp-accent-primary bg-vapp-surface-2 border-vapp-border rounded focus:ring-vapp-accent-primary");
				__builder2.AddAttribute(91, "checked", BindConverter.FormatValue(UseRegex));
				__builder2.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, __value => { UseRegex = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(OnRegexToggled); }, UseRegex));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(93, "\n\t\t\t\t\t\t");
				__builder2.OpenElement(94, "span");
				__builder2.AddAttribute(95, "class", "text-sm text-vapp-text-primary");
				__builder2.AddContent(96, Localizer["BrainFindAndReplace.UseRegex"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(97, "\n\t\t\t\t\t");
				__builder2.OpenElement(98, "label");
				// Disabled for link labels, and also when the current page has no selected
				// thoughts; the condition is read afresh on each render.
				__builder2.AddAttribute(99, "class", "flex items-center gap-2 cursor-pointer " + (CanSelectOnlySelectedThoughts ? "" : "opacity-50 pointer-events-none"));
				__builder2.OpenElement(100, "input");
				__builder2.AddAttribute(101, "type", "checkbox");
				__builder2.AddAttribute(102, "disabled", !CanSelectOnlySelectedThoughts);
				__builder2.AddAttribute(103, "class", "w-4 h-4 text-vapp-accent-primary bg-vapp-surface-2 border-vapp-border rounded focus:ring-vapp-accent-primary");
				__builder2.AddAttribute(104, "checked", BindConverter.FormatValue(OnlyInSelectedThoughts));
				__builder2.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, __value => { OnlyInSelectedThoughts = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(ResetPreview); }, OnlyInSelectedThoughts));
				__builder2.SetUpdatesAttributeName("checked");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(106, "\n\t\t\t\t\t\t");
				__builder2.OpenElement(107, "span");
				__builder2.AddAttribute(108, "class", "text-sm text-vapp-text-primary");
				__builder2.AddContent(109, Localizer["BrainFindAndReplace.OnlyInSelectedThoughts"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				// The preview block renders only after a successful Preview. A null list is
				// treated the same as no preview, while an empty list shows the no-matches text.
				if (_isPreviewMode && PreviewResults != null)
				{
					__builder2.OpenElement(110, "div");
					if (PreviewResults.Any())
					{
						{
							__builder2.OpenElement(111, "div");
							__builder2.AddAttribute(112, "class", "text-sm mb-1");
							// The match count counts every row, including rows with a non-Normal
							// status. It is formatted with N0, so 1234 becomes "1,234" under an
							// English culture.
							__builder2.AddContent(113, Localizer.Format("BrainFindAndReplace.MatchesFound", PreviewResults.Count.ToString("N0")));
							__builder2.CloseElement();
							__builder2.AddMarkupContent(114, "\n\t\t\t\t\t");
							__builder2.OpenElement(115, "div");
							__builder2.AddAttribute(116, "class", "border border-vapp-border rounded overflow-hidden");
							__builder2.OpenElement(117, "div");
							__builder2.AddAttribute(118, "class", "max-h-80 overflow-y-auto");
							__builder2.OpenElement(119, "table");
							__builder2.AddAttribute(120, "class", "w-full table-fixed");
							__builder2.OpenElement(121, "thead");
							__builder2.AddAttribute(122, "class", "sticky top-0 z-20 shadow-[0_1px_0_0] shadow-vapp-border");
							__builder2.OpenElement(123, "tr");
							__builder2.AddAttribute(124, "class", "bg-vapp-surface-3");
							__builder2.OpenElement(125, "th");
							__builder2.AddAttribute(126, "class", "text-left p-1 text-sm font-medium border-r border-vapp-border w-1/2");
							__builder2.AddContent(127, Localizer["BrainFindAndReplace.Before"]);
							__builder2.CloseElement();
							__builder2.AddMarkupContent(128, "\n\t\t\t\t\t\t\t\t\t\t");
							__builder2.OpenElement(129, "th");
							__builder2.AddAttribute(130, "class", "text-left p-1 text-sm font-medium w-1/2");
							__builder2.AddContent(131, Localizer["BrainFindAndReplace.After"]);
							__builder2.CloseElement();
							__builder2.CloseElement();
							__builder2.CloseElement();
							__builder2.AddMarkupContent(132, "\n\t\t\t\t\t\t\t\t");
							__builder2.OpenElement(133, "tbody");
							// At most the first 100 rows are drawn to keep the table small; the
							// note added after the table says so when more exist.
							foreach (var result in PreviewResults.Take(100))
							{
								__builder2.OpenElement(134, "tr");
								// A row whose status is not Normal gets a danger tint, and its
								// After text is shown in the danger colour.
								__builder2.AddAttribute(135, "class", "border-b border-vapp-border-subtle hover:bg-vapp-btn-hover " + (result.Status != FindAndReplaceResultStatus.Normal ? "bg-vapp-accent-danger/10" : ""));
								__builder2.OpenElement(136, "td");
								__builder2.AddAttribute(137, "class", "p-1 text-sm align-top border-r border-vapp-border-subtle w-1/2 break-words");
								__builder2.AddContent(138, result.Before);
								__builder2.CloseElement();
								__builder2.AddMarkupContent(139, "\n\t\t\t\t\t\t\t\t\t\t\t");
								__builder2.OpenElement(140, "td");
								__builder2.AddAttribute(141, "class", "p-1 text-sm align-top w-1/2 break-words " + (result.Status != FindAndReplaceResultStatus.Normal ? "text-vapp-accent-danger" : ""));
								__builder2.AddContent(142, result.After);
								__builder2.CloseElement();
								__builder2.CloseElement();
							}
							__builder2.CloseElement();
							__builder2.CloseElement();
							__builder2.CloseElement();
							if (PreviewResults.Count > 100)
							{
								__builder2.OpenElement(143, "div");
								__builder2.AddAttribute(144, "class", "text-xs text-vapp-text-dim italic p-2 border-t border-vapp-border-subtle");
								__builder2.AddContent(145, Localizer.Format("BrainFindAndReplace.FirstMaxShown", 100));
								__builder2.CloseElement();
							}
							__builder2.CloseElement();
							// Shown when any row is not Normal. Replace skips those rows and
							// applies only the Normal ones.
							if (PreviewResults.Any(r => r.Status != FindAndReplaceResultStatus.Normal))
							{
								__builder2.OpenElement(146, "div");
								__builder2.AddAttribute(147, "class", "mt-2 p-2 bg-vapp-accent-danger/10 border border-vapp-accent-danger rounded");
								__builder2.OpenElement(148, "div");
								__builder2.AddAttribute(149, "class", "text-sm text-vapp-accent-danger");
								__builder2.AddMarkupContent(150, "<i class=\"fa-solid fa-exclamation-triangle mr-1\"></i>\n\t\t\t\t\t\t\t\t");
								__builder2.AddContent(151, Localizer["BrainFindAndReplace.ValidationErrors"]);
								__builder2.CloseElement();
								__builder2.CloseElement();
							}
						}
					}
					else
					{
						{
							__builder2.OpenElement(152, "div");
							__builder2.AddAttribute(153, "class", "text-sm text-vapp-text-dim");
							__builder2.AddContent(154, Localizer["BrainFindAndReplace.NoMatches"]);
							__builder2.CloseElement();
						}
					}
					__builder2.CloseElement();
				}
				// While searching, only the spinner and the searching text appear. While
				// replacing, the processed and total counts and a progress bar are added.
				if (IsSearching || IsReplacing)
				{
					__builder2.OpenElement(155, "div");
					__builder2.OpenElement(156, "div");
					__builder2.AddAttribute(157, "class", "flex items-center gap-2");
					__builder2.OpenComponent<Spinner>(158);
					__builder2.AddComponentParameter(159, "Size", (object)"16px");
					__builder2.AddComponentParameter(160, "ContainerSize", (object)"16px");
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(161, "\n\t\t\t\t\t");
					__builder2.OpenElement(162, "span");
					__builder2.AddAttribute(163, "class", "text-sm text-vapp-text-primary");
					if (IsSearching)
					{
						__builder2.AddContent(164, Localizer["BrainFindAndReplace.Searching"]);
					}
					else
					{
						__builder2.AddContent(165, Localizer.Format("BrainFindAndReplace.Replacing", ProcessedCount.ToString("N0"), TotalCount.ToString("N0")));
					}
					__builder2.CloseElement();
					__builder2.CloseElement();
					if (IsReplacing)
					{
						__builder2.OpenElement(166, "div");
						__builder2.AddAttribute(167, "class", "mt-2 w-full");
						__builder2.OpenComponent<LinearProgressBar>(168);
						// The percentage is computed in floating point. Replace returns early when
						// there are no Normal rows, so TotalCount is at least 1 here. For example,
						// 3 of 7 gives 42.857.
						__builder2.AddComponentParameter(169, "Progress", (object)(double)((ProcessedCount * 100.0) / TotalCount));
						__builder2.CloseComponent();
						__builder2.CloseElement();
					}
					__builder2.CloseElement();
				}
				if (_isPreviewMode && PreviewResults != null)
				{
					// The warning appears only when there is at least one Normal row to apply, the
					// same condition that shows the Replace button.
					if (PreviewResults.Any(r => r.Status == FindAndReplaceResultStatus.Normal))
					{
						{
							__builder2.OpenElement(170, "div");
							__builder2.AddAttribute(171, "class", "p-3 bg-vapp-accent-danger/10 border border-vapp-accent-danger/30 rounded");
							__builder2.OpenElement(172, "div");
							__builder2.AddAttribute(173, "class", "text-sm text-vapp-accent-danger");
							__builder2.OpenElement(174, "strong");
							__builder2.AddContent(175, Localizer["BrainFindAndReplace.Warning"]);
							__builder2.AddContent(176, ":");
							__builder2.CloseElement();
							__builder2.AddMarkupContent(177, "\n\t\t\t\t\t");
							__builder2.AddContent(178, Localizer["BrainFindAndReplace.WarningMessage"]);
							__builder2.CloseElement();
							__builder2.CloseElement();
						}
					}
				}
				__builder2.OpenElement(179, "div");
				__builder2.AddAttribute(180, "class", "flex gap-2 pt-2");
				// Outside preview mode the row holds Preview and Cancel. In preview mode it holds
				// Replace, shown only when a Normal row exists, and Reset.
				if (!_isPreviewMode)
				{
					__builder2.OpenElement(181, "button");
					__builder2.AddAttribute(182, "type", "button");
					__builder2.AddAttribute(183, "class", "btn-quiet " + (!CanSearch ? "disabled" : ""));
					__builder2.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Preview));
					__builder2.AddAttribute(185, "disabled", !CanSearch);
					__builder2.AddContent(186, Localizer["BrainFindAndReplace.Preview"]);
					__builder2.CloseElement();
				}
				else if (PreviewResults != null)
				{
					if (PreviewResults.Any(r => r.Status == FindAndReplaceResultStatus.Normal))
					{
						{
							__builder2.OpenElement(187, "button");
							__builder2.AddAttribute(188, "type", "button");
							__builder2.AddAttribute(189, "class", "btn-default " + (IsReplacing ? "disabled" : ""));
							__builder2.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Replace));
							__builder2.AddAttribute(191, "disabled", IsReplacing);
							__builder2.AddContent(192, Localizer["BrainFindAndReplace.Replace"]);
							__builder2.CloseElement();
						}
					}
				}
				__builder2.OpenElement(193, "button");
				__builder2.AddAttribute(194, "type", "button");
				__builder2.AddAttribute(195, "class", "btn-quiet");
				// The handler is picked at render time: Reset goes to CancelPreview and keeps the
				// dialog open, while Cancel goes to Close.
				__builder2.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _isPreviewMode ? CancelPreview : Close));
				__builder2.AddContent(197, _isPreviewMode ? Localizer["Button.Reset"] : Localizer["Button.Cancel"]);
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
			}));
			__builder.AddComponentReferenceCapture(198, __value => _baseDialog = (BaseDialog)__value);
			__builder.CloseComponent();
		}

		#endregion

		#region Computed Properties

		/// <summary>
		/// True only when the find text has some non-whitespace content, no search or replace is
		/// running and the regex, when in use, parsed. Both the Preview button and the Enter key
		/// depend on it.
		/// </summary>
		private bool CanSearch => !string.IsNullOrWhiteSpace(FindText) && !IsSearching && !IsReplacing && string.IsNullOrEmpty(RegexErrorMessage);

	#endregion

	#region Dialog Lifecycle

	/// <summary>
	/// Opens the dialog for one brain. It fetches the brain context first and, on failure, posts an
	/// error notification and returns without showing anything. Otherwise it clears the text,
	/// preview and busy state, then shows the dialog. The option checkboxes and SearchType keep
	/// their previous values between opens.
	/// </summary>
	public async Task Show(ExtendedBrainInfo brain)
	{
		_brain = brain;

		_brainContext = await ShortUseBrainContextCache.TryGetBrainContextAsync(brain.Id, brain.UserId);

		// The options are rebuilt before the null check, so the labels are current even when the
		// dialog does not open.
		InitializeSearchTypeOptions();

		if (_brainContext == null)
		{
			VenusNotification errorNotification = new()
			{
				Title = Localizer["BrainFindAndReplace.Error"],
				Description = "Unable to access brain context. Please ensure welrelio is open.",
				Type = NotificationType.Error
			};
			ClientInfo.AddNotification(errorNotification);
			return;
		}

		PreviewResults = null;
		FindText = "";
		ReplaceText = "";
		RegexErrorMessage = "";
		IsSearching = false;
		IsReplacing = false;
		_isPreviewMode = false;
		_isVisible = true;

		// Scoping to the selected thoughts is pre-ticked whenever the current page has a non-empty
		// selection, and left off when no page or selection exists.
		var selectedThoughts = BrainPageLocator.Current?.GetSelectedThoughts();
		OnlyInSelectedThoughts = selectedThoughts != null && selectedThoughts.Any();

		// The dialog is shown before the state change is rendered.
		_baseDialog.Show();
		StateHasChanged();
	}

	/// <summary>
	/// Hides the dialog and leaves the fields and preview as they are; the next Show clears them.
	/// </summary>
	private void Close()
	{
		_isVisible = false;
		_baseDialog.Hide();
	}

	/// <summary>
	/// Focuses the find input only on the component's first render, and only if the dialog is
	/// visible by then.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (_isVisible && firstRender)
		{
			await FindInputRef.FocusAsync();
		}
	}

	/// <summary>
	/// Compares physical key codes, so both Enter keys run Preview, but only when searching is
	/// allowed and no preview is showing. Escape closes the dialog without resetting anything.
	/// </summary>
	private async Task OnFindInputKeydown(KeyboardEventArgs e)
	{
		if (e.Code == "Enter" || e.Code == "NumpadEnter")
		{
			if (CanSearch && !_isPreviewMode)
			{
				await Preview();
			}
		}
		else if (e.Code == "Escape")
		{
			Close();
		}
	}

	/// <summary>
	/// Only Escape is handled here; Enter in the replace input does nothing.
	/// </summary>
	private async Task OnReplaceInputKeydown(KeyboardEventArgs e)
	{
		if (e.Code == "Escape")
		{
			Close();
		}
	}

	/// <summary>
	/// Scoping to selected thoughts is never offered for link labels. For the other types it
	/// depends on the live selection from the current page, which is re-read each time this is
	/// evaluated.
	/// </summary>
	private bool CanSelectOnlySelectedThoughts
	{
		get
		{
			if (SearchType == FindAndReplaceType.LinkName)
				return false;

			var selectedThoughts = BrainPageLocator.Current?.GetSelectedThoughts();
			return selectedThoughts != null && selectedThoughts.Any();
		}
	}

    /// <summary>
    /// Turning whole word on forces regex off, because the whole-word pattern is built by escaping
    /// the text as a literal.
    /// </summary>
    private void OnWholeWordToggled()
    {
        if (WholeWord && UseRegex)
        {
            UseRegex = false;
        }
        
        ResetPreview();
    }

    /// <summary>
    /// Turning regex on clears whole word. It then re-validates, because the existing text may not
    /// parse as a pattern, while turning regex off clears any earlier error.
    /// </summary>
    private void OnRegexToggled()
    {
        if (UseRegex && WholeWord)
        {
            WholeWord = false;
        }

        ValidateRegex();

        ResetPreview();
    }

	/// <summary>
	/// Rebuilds the labels in a fixed order: thought names, thought labels, link labels, external
	/// attachment paths, attached URLs. Running it on each Show picks up the current localization.
	/// </summary>
	private void InitializeSearchTypeOptions()
	{
		_searchTypeOptions.Clear();
		_searchTypeMap.Clear();

		var typeMappings = new[]
		{
			(FindAndReplaceType.ThoughtName, (string)Localizer["BrainFindAndReplace.ThoughtNames"]),
			(FindAndReplaceType.ThoughtLabel, (string)Localizer["BrainFindAndReplace.ThoughtLabels"]),
			(FindAndReplaceType.LinkName, (string)Localizer["BrainFindAndReplace.LinkLabels"]),
			(FindAndReplaceType.ExternalAttachmentLocation, (string)Localizer["BrainFindAndReplace.ExternalAttachmentPaths"]),
			(FindAndReplaceType.URLAttachmentLocation, (string)Localizer["BrainFindAndReplace.AttachedURLs"])
		};

		// If two types localized to the same label, the list would hold it twice and the map would
		// keep only the later type.
		foreach (var (type, displayText) in typeMappings)
		{
			_searchTypeOptions.Add(displayText);
			_searchTypeMap[displayText] = type;
		}
	}

	/// <summary>
	/// Must return the same localized strings as InitializeSearchTypeOptions so that the select's
	/// InitialValue matches one of its options. An unknown type falls back to the thought-names
	/// label.
	/// </summary>
	private string GetSearchTypeDisplayText(FindAndReplaceType type)
	{
		return type switch
		{
			FindAndReplaceType.ThoughtName => (string)Localizer["BrainFindAndReplace.ThoughtNames"],
			FindAndReplaceType.ThoughtLabel => (string)Localizer["BrainFindAndReplace.ThoughtLabels"],
			FindAndReplaceType.LinkName => (string)Localizer["BrainFindAndReplace.LinkLabels"],
			FindAndReplaceType.ExternalAttachmentLocation => (string)Localizer["BrainFindAndReplace.ExternalAttachmentPaths"],
			FindAndReplaceType.URLAttachmentLocation => (string)Localizer["BrainFindAndReplace.AttachedURLs"],
			_ => (string)Localizer["BrainFindAndReplace.ThoughtNames"]
		};
	}

	/// <summary>
	/// A label missing from the map is ignored, and the previous type and preview are kept.
	/// </summary>
	private void OnSearchTypeSelectionChanged(string selectedValue)
	{
		if (_searchTypeMap.TryGetValue(selectedValue, out var searchType))
		{
			SearchType = searchType;
			ResetPreview();
		}
	}

	private void OnFindTextChanged()
	{
		ValidateRegex();

		ResetPreview();
	}

	/// <summary>
	/// Does nothing outside preview mode, so typing before a preview exists triggers no extra
	/// render.
	/// </summary>
	private void ResetPreview()
	{
		if (_isPreviewMode)
		{
			_isPreviewMode = false;
			PreviewResults = null;
			StateHasChanged();
		}
	}

	/// <summary>
	/// Unlike ResetPreview, this always clears the preview and re-renders; it is bound to the Reset
	/// button.
	/// </summary>
	private void CancelPreview()
	{
		_isPreviewMode = false;
		PreviewResults = null;
		StateHasChanged();
	}

	/// <summary>
	/// Builds a Regex with default options only to check its syntax; IgnoreCase plays no part here.
	/// For example, "(" throws and its message becomes the error. Text that is not regex, or only
	/// whitespace, always clears the error.
	/// </summary>
	private void ValidateRegex()
	{
		if (UseRegex && !string.IsNullOrWhiteSpace(FindText))
		{
			try
			{
				_ = new Regex(FindText);
				RegexErrorMessage = "";
			}
			catch (Exception ex)
			{
				RegexErrorMessage = ex.Message;
			}
		}
		else
		{
			RegexErrorMessage = "";
		}
	}

	/// <summary>
	/// Treats progress as a percentage and scales it back to a row count using integer arithmetic.
	/// For example, 50 percent of 7 rows gives 350 / 100 = 3. InvokeAsync moves the re-render onto
	/// the component's dispatcher, so the callback can be raised from any thread.
	/// </summary>
	private void UpdateProgress(int progress)
	{
		ProcessedCount = (progress * TotalCount) / 100;
		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Sets the busy flag and renders before awaiting, so the spinner shows during the search. It
	/// then asks the context for preview rows, entering preview mode only if the call succeeds. On
	/// an exception it posts a notification and stays out of preview mode.
	/// </summary>
	private async Task Preview()
	{
		if (!CanSearch) return;

		IsSearching = true;
		StateHasChanged();

		try
		{
			var effectiveFindText = FindText;
			var effectiveUseRegex = UseRegex;

			// Whole word is turned into a regex: the text is escaped and wrapped in word
			// boundaries. For example, "a.b" becomes \ba\.b\b, so the dot only matches itself.
			if (WholeWord && !UseRegex)
			{
				effectiveFindText = @"\b" + Regex.Escape(FindText) + @"\b";
				effectiveUseRegex = true;
			}

			// Left null when scoping is off or no thoughts are selected at the moment of the
			// search; the flag and this list are passed to the context separately.
			IEnumerable<Guid> eligibleThoughts = null;
			if (OnlyInSelectedThoughts)
			{
				var selectedThoughts = BrainPageLocator.Current?.GetSelectedThoughts();
				if (selectedThoughts != null && selectedThoughts.Any())
				{
					eligibleThoughts = selectedThoughts.Select(t => t.Id);
				}
			}

			PreviewResults = await _brainContext.PreviewFindAndReplaceAsync(
				SearchType,
				effectiveFindText,
				ReplaceText,
				IgnoreCase,
				effectiveUseRegex,
				OnlyInSelectedThoughts,
				eligibleThoughts
			);

			_isPreviewMode = true;
		}
		catch (Exception ex)
		{
			VenusNotification errorNotification = new()
			{
				Title = Localizer["BrainFindAndReplace.PreviewError"],
				Description = ex.Message,
				Type = NotificationType.Error
			};
			ClientInfo.AddNotification(errorNotification);
		}
		finally
		{
			// Runs on success and failure alike, so the spinner never stays up after an exception.
			IsSearching = false;
			StateHasChanged();
		}
	}

	/// <summary>
	/// Applies only the preview rows with Normal status, reporting progress through UpdateProgress.
	/// It does nothing when there is no preview or no Normal row, which also guarantees TotalCount
	/// is at least 1 for the progress bar.
	/// </summary>
	private async Task Replace()
	{
		if (PreviewResults == null || !PreviewResults.Any(r => r.Status == FindAndReplaceResultStatus.Normal)) return;

		// TotalCount is set before rendering, so the first "0 of N" text and the 0 percent bar
		// show straight away.
		TotalCount = PreviewResults.Count(r => r.Status == FindAndReplaceResultStatus.Normal);
		ProcessedCount = 0;
		IsReplacing = true;
		StateHasChanged();

		try
		{
			var resultsToApply = PreviewResults.Where(r => r.Status == FindAndReplaceResultStatus.Normal).ToList();

			// The context calls UpdateProgress as it goes, and each call updates ProcessedCount
			// and schedules a render.
			await _brainContext.ExecuteFindAndReplaceAsync(resultsToApply, UpdateProgress);

			var successNotification = new VenusNotification()
			{
				Title = Localizer["BrainFindAndReplace.ReplaceSuccess"],
				Description = Localizer.Format("BrainFindAndReplace.ReplacedCount", TotalCount),
				Type = NotificationType.Success
			};
			ClientInfo.AddNotification(successNotification);

			// The dialog closes only on success. On an exception it stays open with its preview,
			// so the user can retry or reset.
			Close();
		}
		catch (Exception ex)
		{
			var errorNotification = new VenusNotification()
			{
				Title = Localizer["BrainFindAndReplace.ReplaceError"],
				Description = ex.Message,
				Type = NotificationType.Error
			};
			ClientInfo.AddNotification(errorNotification);
		}
		finally
		{
			IsReplacing = false;
			StateHasChanged();
		}
	}
    
	#endregion
}
}
