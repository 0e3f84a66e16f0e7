/*
 * Lets the user pick an icon for a thought from stock icon folders and, on Electron, from custom
 * icon folders, then uploads it as PNG. RescanCategories builds the category-to-file map that
 * Browse and Random read. A static tag index loaded from two JSON files drives Search and
 * Suggestions through QueryChanged. Phone users get a tabbed panel built from the five tab
 * fragments, and other users get a left menu beside an icon grid; both layouts share the same
 * mode, category and result fields. Show must be called with a thought before any pick, because
 * QueryChanged and SetIconAsync read it; SetIconAsync uploads the pick, hides the dialog and moves
 * the pick to the front of Recent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using SkiaSharp;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Controls.Tabs;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Keeps its mode, category, query and result sets per instance; only the icon path list and the
/// tag index further down are static and shared.
/// </summary>
public class SelectStockIconDialog : VenusComponentBase
{
	[Inject] GuidedModuleRunner GuidedModuleRunner { get; set; }
	[Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }
	[Inject] ApplicationFilePathResolver ApplicationFilePathResolver { get; set; }
	[Inject] VulcanConfiguration VC { get; set; }
	[Inject] ILocalizer Localizer { get; set; }
	[Inject] private VulcanConfiguration VulcanConfiguration { get; set; } = null!;
	[Inject] private ImageRequestManager ImageRequestManager { get; set; } = null!;
	[Inject] VenusSession VenusSession { get; set; } = null!;
	/// <summary>
	/// Supplies the spellcheck setting for the search inputs and the client id used when the old
	/// icon is dropped from the image cache.
	/// </summary>
	[Inject] VulcanClientInfo ClientInfo { get; set; } = null!;

	/// <summary>
	/// Assigned only when the phone layout renders the tabbed panel; SelectTab calls through it.
	/// </summary>
	TabbedPanel _tabbedPanel = null!;
	List<TabInfo> _tabs = null!;
	/// <summary>
	/// Holds a localized tab label rather than an id, is passed to the panel as its initial tab,
	/// and TabSelectedHandler compares it against the same localized labels.
	/// </summary>
	string _lastSelectedTab = null!;

	/// <summary>
	/// Setting the query reruns QueryChanged right away, so each keystroke the input binding
	/// delivers rebuilds the search results.
	/// </summary>
	public string QueryText
	{
		get => _queryText;
		set
		{
			_queryText = value;

			QueryChanged();
		}
	}
	string _queryText = "";

	/// <summary>
	/// Caps how many icons ShuffleRandom picks, and stops the prefix search stages once this many
	/// results exist.
	/// </summary>
	private const int IconGridCount = 72;
	/// <summary>
	/// SetIconAsync trims the recent list back to this length after inserting a new pick.
	/// </summary>
	private const int MaxRecentIcons = 144;
	private const int LotsOfIcons = 72;
	private ViewMode _selectedViewMode = ViewMode.Browse;
	/// <summary>
	/// Both result sets hold "category/file" paths; as HashSets they ignore a path that is added
	/// twice, for example when two tags point to the same icon.
	/// </summary>
	private HashSet<string> _randomIcons = new();
	private HashSet<string> _searchIcons = new();
	/// <summary>
	/// Ordered newest first and free of duplicates, because SetIconAsync removes a name before
	/// reinserting it at index 0.
	/// </summary>
	private List<string> _recentIcons = new();
	/// <summary>
	/// A display key of _iconFilePaths; it stays null until a rescan finds at least one non-empty
	/// category.
	/// </summary>
	private string _selectedCategory;
	/// <summary>
	/// Maps a display key to bare file names, such as "cat.svg", with no folder part; only
	/// categories with at least one icon are stored.
	/// </summary>
	private Dictionary<string, List<string>> _iconFilePaths = new();

	/// <summary>
	/// Maps a display category key to the custom-icons folder name it reads from.
	/// An empty-string value means "read files directly from ResolveCustomIconsDir()
	/// (no subfolder)". Null / absent entries come from the stock-icons search path.
	/// </summary>
	private Dictionary<string, string> _customCategories = new();

	/// <summary>
	/// Gives the highlighted button style only to the active mode; for example, while in Search
	/// mode, GetClassForMode(ViewMode.Search) returns "px-2 py-1 btn-set-selected" and every other
	/// mode gets "px-2 py-1 btn-set".
	/// </summary>
	private string GetClassForMode(ViewMode mode)
	{
		return "px-2 py-1 " + (mode == _selectedViewMode ? "btn-set-selected" : "btn-set");
	}

	[CascadingParameter] public IInteractionContext InteractionContext { get; set; }
	/// <summary>
	/// Read from the cascading interaction context on each access; SetIconAsync uses it to upload
	/// the icon and to reach the brain's visibility.
	/// </summary>
	WelreLio.Client.BrainContext BrainContext => InteractionContext.BrainContext;
	/// <summary>
	/// Captured when the dialog renders; Show and SetIconAsync call it, so neither works before the
	/// first render.
	/// </summary>
	BaseDialog _baseDialog;
	private WelreLio.Core.Model.Thought _thought { get; set; }

	/// <summary>
	/// Wraps all content in a BaseDialog and picks one of two layouts by device: a tabbed panel for
	/// phone users, or a left mode menu with a right icon grid for everyone else.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(0);
		__builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Localizer["SelectStockIconDialog.Title", 0]));
		__builder.AddComponentParameter(2, "Settings", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Venus.Controls.Dialogs.BaseDialog.DialogSettings>(new Venus.Controls.Dialogs.BaseDialog.DialogSettings() { IsFullPageWidthWhenNarrow = true, IsDraggable = true, KeepMaxWidth = true }));
		__builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
			// The phone layout puts all content inside the tabbed panel; each tab's Content is one
			// of the fragment properties set up in InitializeAsync.
			if (VenusSession.IsPhoneUser)
			{
				__builder2.OpenElement(4, "div");
				__builder2.AddAttribute(5, "class", "flex flex-col gap-4 h-[65vh] w-full");
				__builder2.OpenComponent<Venus.Controls.Tabs.TabbedPanel>(6);
				__builder2.AddComponentParameter(7, "Tabs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Venus.Controls.Tabs.TabInfo>>(_tabs));
				__builder2.AddComponentParameter(8, "InitialSelectedTab", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_lastSelectedTab));
				__builder2.AddComponentParameter(9, "OnTabSelected", (object)new System.Func<string, bool>(TabSelectedHandler));
				__builder2.AddComponentReferenceCapture(10, (__value) => {
					_tabbedPanel = (Venus.Controls.Tabs.TabbedPanel)__value;
				});
				__builder2.CloseComponent();
				__builder2.CloseElement();
			}
			else
			{
				// The desktop layout stacks the five mode buttons vertically, opening a small
				// panel under the active one, while the grid on the right shows the matching
				// result set.
				__builder2.OpenElement(11, "div");
				__builder2.AddAttribute(12, "class", "flex gap-4 p-4 h-[70vh] w-full");
				// Left navigation panel
				__builder2.OpenElement(13, "div");
				__builder2.AddAttribute(14, "class", "flex flex-col gap-4");
				// Search mode header
				__builder2.OpenElement(15, "div");
				__builder2.AddAttribute(16, "class", "flex flex-col w-52 border rounded border-vapp-border");
				__builder2.AddAttribute(17, "style", "max-height:70vh;");
				__builder2.OpenElement(18, "div");
				__builder2.AddAttribute(19, "class", GetClassForMode(ViewMode.Browse) + " rounded-t");
				__builder2.AddAttribute(20, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetMode(ViewMode.Browse)));
				__builder2.AddContent(21, Localizer["SelectStockIconDialog.Browse", 0]);
				__builder2.CloseElement();
				// Only Browse mode lists categories under its button; clicking an entry just
				// changes _selectedCategory, and the grid follows on the next render.
				if (_selectedViewMode == ViewMode.Browse)
				{
					__builder2.OpenElement(22, "div");
					__builder2.AddAttribute(23, "class", "flex-shrink-0 overflow-y-auto");
					__builder2.AddAttribute(24, "style", "max-height: calc(70vh - 11rem);");
					// Lists one menu item per key of _iconFilePaths; the entry equal to
					// _selectedCategory gets a subtle border and no pointer cursor.
					foreach (var category in _iconFilePaths.Keys)
					{
						__builder2.OpenElement(25, "div");
						__builder2.AddAttribute(26, "class", "block pl-6 py-1 text-sm border " + (_selectedCategory == category
						? "cursor-default border-vapp-border-subtle"
						: "cursor-pointer border-transparent hover:bg-vapp-btn-hover"));
						__builder2.AddAttribute(27, "role", "menuitem");
						__builder2.AddAttribute(28, "tabindex", "-1");
						__builder2.AddAttribute(29, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
							() => SelectCategory(category)));
						__builder2.AddContent(30, category);
						__builder2.CloseElement();
					}
					__builder2.CloseElement();
				}
				__builder2.OpenElement(31, "div");
				__builder2.AddAttribute(32, "class", GetClassForMode(ViewMode.Search));
				__builder2.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetMode(ViewMode.Search)));
				__builder2.AddContent(34, Localizer["SelectStockIconDialog.Search", 0]);
				__builder2.CloseElement();
				if (_selectedViewMode == ViewMode.Search)
				{
					__builder2.OpenElement(35, "div");
					__builder2.AddAttribute(36, "class", "flex-shrink-0 p-2 pl-6 overflow-y-auto");
					__builder2.AddAttribute(37, "style", "max-height: calc(70vh - 11rem);");
					__builder2.OpenElement(38, "input");
					// Browser spellcheck follows the user's setting, so query words are not marked
					// as errors when it is off.
					__builder2.AddAttribute(39, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
					__builder2.AddAttribute(40, "type", "text");
					__builder2.AddAttribute(41, "class", "text-input");
					__builder2.AddAttribute(42, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
					QueryText)
					);
					// The binder writes each input event into QueryText, and its setter runs
					// QueryChanged before the next render.
					__builder2.AddAttribute(43, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => QueryText = __value, QueryText));
					__builder2.SetUpdatesAttributeName("value");
					__builder2.CloseElement();
					__builder2.AddMarkupContent(44, "\n\t\t\t\t\t\t\t");
					__builder2.OpenElement(45, "div");
					__builder2.AddAttribute(46, "class", "pt-2");
					__builder2.AddContent(47, Localizer["SelectStockIconDialog.FindMatchingIconsSuggestion", 0]);
					__builder2.CloseElement();
					__builder2.CloseElement();
				}
				__builder2.OpenElement(48, "div");
				__builder2.AddAttribute(49, "class", GetClassForMode(ViewMode.Suggestions));
				__builder2.AddAttribute(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetMode(ViewMode.Suggestions)));
				__builder2.AddContent(51, Localizer["SelectStockIconDialog.Suggestions", 0]);
				__builder2.CloseElement();
				if (_selectedViewMode == ViewMode.Suggestions)
				{
					__builder2.OpenElement(52, "div");
					__builder2.AddAttribute(53, "class", "flex-shrink-0 p-2 pl-6 overflow-y-auto");
					__builder2.AddAttribute(54, "style", "max-height: calc(70vh - 11rem);");
					__builder2.AddContent(55, Localizer["SelectStockIconDialog.ShowingSuggestedIconsNotification", 0]);
					__builder2.CloseElement();
				}
				__builder2.OpenElement(56, "div");
				__builder2.AddAttribute(57, "class", GetClassForMode(ViewMode.Random));
				__builder2.AddAttribute(58, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetMode(ViewMode.Random)));
				__builder2.AddContent(59, Localizer["SelectStockIconDialog.Random", 0]);
				__builder2.CloseElement();
				if (_selectedViewMode == ViewMode.Random)
				{
					__builder2.OpenElement(60, "div");
					__builder2.AddAttribute(61, "class", "flex-shrink-0 p-2 pl-6 overflow-y-auto");
					__builder2.AddAttribute(62, "style", "max-height: calc(70vh - 11rem);");
					__builder2.OpenElement(63, "button");
					__builder2.AddAttribute(64, "class", "btn");
					// Draws a fresh random set in place; the grid picks it up on the re-render
					// that follows the click.
					__builder2.AddAttribute(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShuffleRandom));
					__builder2.AddContent(66, Localizer["SelectStockIconDialog.Shuffle", 0]);
					__builder2.CloseElement();
					__builder2.AddMarkupContent(67, "\n\t\t\t\t\t\t\t");
					__builder2.OpenElement(68, "div");
					__builder2.AddAttribute(69, "class", "pt-2");
					__builder2.AddContent(70, Localizer["SelectStockIconDialog.ClickShuffleIconsSuggestion", 0]);
					__builder2.CloseElement();
					__builder2.CloseElement();
				}
				__builder2.OpenElement(71, "div");
				// The Recent button gets rounded bottom corners only when its panel is closed,
				// since otherwise the open panel sits below it as the last item.
				__builder2.AddAttribute(72, "class", GetClassForMode(ViewMode.Recent) + " " + (_selectedViewMode != ViewMode.Recent ? "rounded-b" : ""));
				__builder2.AddAttribute(73, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetMode(ViewMode.Recent)));
				__builder2.AddContent(74, Localizer["SelectStockIconDialog.Recent", 0]);
				__builder2.CloseElement();
				if (_selectedViewMode == ViewMode.Recent)
				{
					__builder2.OpenElement(75, "div");
					__builder2.AddAttribute(76, "class", "flex-shrink-0 p-2 pl-6 overflow-y-auto");
					__builder2.AddAttribute(77, "style", "max-height: calc(70vh - 11rem);");
					__builder2.AddContent(78, Localizer["SelectStockIconDialog.ShowingRecentIconsNotification", 0]);
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(79, "\n\t\t\t");
				__builder2.OpenElement(80, "div");
				__builder2.AddAttribute(81, "class", "flex-grow overflow-y-auto");
				__builder2.AddAttribute(82, "style", "max-height:70vh;");
				// An empty category map, for example when the stock folder is missing and
				// InitializeAsync returned early, shows a notice instead of any grid.
				if (_iconFilePaths.Count == 0)
				{
					__builder2.OpenElement(83, "div");
					__builder2.AddContent(84, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
					__builder2.CloseElement();
				}
				else
				{
					__builder2.OpenElement(85, "div");
					__builder2.AddAttribute(86, "class", "flex flex-wrap gap-4");
					// Browse shows the bare file names of the selected category, and a click
					// passes "category/file" so SetIconAsync can split it back into category and
					// name.
					if (_selectedViewMode == ViewMode.Browse)
					{
						foreach (var iconName in _iconFilePaths[_selectedCategory])
						{
							__builder2.OpenElement(87, "div");
							__builder2.AddAttribute(88, "class", "overflow-hidden cursor-pointer border border-transparent rounded hover:border-vapp-accent-primary w-12 h-12 flex items-center justify-center");
							__builder2.OpenElement(89, "img");
							__builder2.AddAttribute(90, "src", GetIconUrl(_selectedCategory, iconName));
							__builder2.AddAttribute(91, "class", "max-w-full max-h-full object-contain");
							__builder2.AddAttribute(92, "title", Path.GetFileNameWithoutExtension(iconName));
							__builder2.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
							{
								await SetIconAsync(Path.Combine(_selectedCategory, iconName));
							}));
							__builder2.CloseElement();
							__builder2.CloseElement();
						}
					}
					// Random shows whatever ShuffleRandom last stored; the paths already carry
					// their category, so GetIconUrlFromPath splits them to build the URL.
					if (_selectedViewMode == ViewMode.Random)
					{
						foreach (var iconName in _randomIcons)
						{
							__builder2.OpenElement(94, "div");
							__builder2.AddAttribute(95, "class", "overflow-hidden cursor-pointer border border-transparent rounded hover:border-vapp-accent-primary w-12 h-12 flex items-center justify-center");
							__builder2.OpenElement(96, "img");
							__builder2.AddAttribute(97, "src", GetIconUrlFromPath(iconName));
							__builder2.AddAttribute(98, "class", "max-w-full max-h-full object-contain");
							__builder2.AddAttribute(99, "title", Path.GetFileNameWithoutExtension(iconName));
							__builder2.AddAttribute(100, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
							{
								await SetIconAsync(iconName);
							}));
							__builder2.CloseElement();
							__builder2.CloseElement();
						}
					}
					// Search and Suggestions share _searchIcons; they differ only in where
					// QueryChanged takes its query from.
					if (_selectedViewMode == ViewMode.Search || _selectedViewMode == ViewMode.Suggestions)
					{
						foreach (var iconName in _searchIcons)
						{
							__builder2.OpenElement(101, "div");
							__builder2.AddAttribute(102, "class", "overflow-hidden cursor-pointer border border-transparent rounded hover:border-vapp-accent-primary w-12 h-12 flex items-center justify-center");
							__builder2.OpenElement(103, "img");
							__builder2.AddAttribute(104, "src", GetIconUrlFromPath(iconName));
							__builder2.AddAttribute(105, "class", "max-w-full max-h-full object-contain");
							__builder2.AddAttribute(106, "title", Path.GetFileNameWithoutExtension(iconName));
							__builder2.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
							{
								await SetIconAsync(iconName);
							}));
							__builder2.CloseElement();
							__builder2.CloseElement();
						}
					}
					// Recent shows the list in stored order, newest pick first.
					if (_selectedViewMode == ViewMode.Recent)
					{
						foreach (var iconName in _recentIcons)
						{
							__builder2.OpenElement(108, "div");
							__builder2.AddAttribute(109, "class", "overflow-hidden cursor-pointer border border-transparent rounded hover:border-vapp-accent-primary w-12 h-12 flex items-center justify-center");
							__builder2.OpenElement(110, "img");
							__builder2.AddAttribute(111, "src", GetIconUrlFromPath(iconName));
							__builder2.AddAttribute(112, "class", "max-w-full max-h-full object-contain");
							__builder2.AddAttribute(113, "title", Path.GetFileNameWithoutExtension(iconName));
							__builder2.AddAttribute(114, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
							{
								await SetIconAsync(iconName);
							}));
							__builder2.CloseElement();
							__builder2.CloseElement();
						}
					}
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
			}
		}));
		// Stores the rendered BaseDialog instance so Show can open it and SetIconAsync can close
		// it.
		__builder.AddComponentReferenceCapture(115, (__value) => {
			_baseDialog = (Venus.Controls.Dialogs.BaseDialog)__value;
		});
		__builder.CloseComponent();
	}

	// Browse Tab with Left-Right Panels
	RenderFragment _browseTabContent => __builder =>
	{
		// Each tab fragment is a property whose lambda reads the fields at render time, so a tab
		// stored once in _tabs still shows the current category, results and query.
		__builder.OpenElement(116, "div");
		__builder.AddAttribute(117, "class", "basis-[30%] overflow-y-auto overscroll-contain border border-vapp-border-subtle rounded-xl");
		__builder.OpenElement(118, "div");
		__builder.AddAttribute(119, "class", "flex flex-col gap-1 px-3 py-2");
		
		foreach (var category in _iconFilePaths.Keys)
		{
			__builder.OpenElement(120, "div");
			__builder.AddAttribute(121, "class", "block pl-3 py-1 rounded-md text-sm transition duration-150 ease-out " + (_selectedCategory == category
				? "cursor-default bg-vapp-btn-selected"
				: "cursor-pointer"));
			__builder.AddAttribute(122, "role", "menuitem");
			__builder.AddAttribute(123, "tabindex", "-1");
			__builder.AddAttribute(124, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
				() => SelectCategory(category)));
			__builder.AddContent(125, category);
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(126, "\n\t\t");
		__builder.OpenElement(127, "div");
		__builder.AddAttribute(128, "class", "flex-1 overflow-y-auto border border-vapp-border-subtle rounded-xl p-2");
		
		if (_iconFilePaths.Count == 0)
		{
			__builder.OpenElement(129, "div");
			__builder.AddContent(130, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(131, "div");
			__builder.AddAttribute(132, "class", "flex flex-wrap grid grid-cols-6 overscroll-contain gap-4");
			
			// The same Browse grid as the desktop layout, laid out in six columns; a click passes
			// the combined "category/file" path.
			foreach (var iconName in _iconFilePaths[_selectedCategory])
			{
				__builder.OpenElement(133, "div");
				__builder.AddAttribute(134, "class", "overflow-hidden cursor-pointer flex items-center justify-center");
				__builder.OpenElement(135, "img");
				__builder.AddAttribute(136, "src", GetIconUrl(_selectedCategory, iconName));
				__builder.AddAttribute(137, "class", "w-full h-auto object-contain");
				__builder.AddAttribute(138, "title", Path.GetFileNameWithoutExtension(iconName));
				__builder.AddAttribute(139, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
				{
					await SetIconAsync(Path.Combine(_selectedCategory, iconName));
				}));
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	// Search Tab
	RenderFragment _searchTabContent => __builder =>
	{
		__builder.OpenElement(140, "div");
		__builder.AddAttribute(141, "class", "flex-shrink-0 relative h-[34px]");
		__builder.OpenElement(142, "input");
		__builder.AddAttribute(143, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
		__builder.AddAttribute(144, "type", "text");
		__builder.AddAttribute(145, "class", "text-input pr-6");
		__builder.AddAttribute(146, "placeholder", (string)(Localizer["SelectStockIconDialog.FindMatchingIconsSuggestion", 0]));
		__builder.AddAttribute(147, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
			QueryText)
			);
		__builder.AddAttribute(148, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => QueryText = __value, QueryText));
		__builder.SetUpdatesAttributeName("value");
		__builder.CloseElement();
		__builder.AddMarkupContent(149, "\n\t\t\t");
		__builder.OpenElement(150, "div");
		__builder.AddAttribute(151, "class", "absolute flex items-center px-2 right-0 top-0 h-full text-vapp-text-secondary");
		// Clearing goes through the QueryText setter; in Search mode an empty query splits into no
		// words, so _searchIcons ends up empty.
		__builder.AddAttribute(152, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
			{
				QueryText = string.Empty;
			}));
		__builder.AddMarkupContent(153, "<i class=\"fa-solid fa-xmark\"></i>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(154, "\n\t\t");
		__builder.OpenElement(155, "div");
		__builder.AddAttribute(156, "class", "flex-1 overflow-y-auto border border-vapp-border-subtle rounded-xl p-2");
		
		if (_iconFilePaths.Count == 0)
		{
			__builder.OpenElement(157, "div");
			__builder.AddContent(158, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(159, "div");
			__builder.AddAttribute(160, "class", "flex flex-wrap grid grid-cols-6 overscroll-contain gap-4");
			
			// Lists the current search results; each entry is already a "category/file.svg" path.
			foreach (var iconName in _searchIcons)
			{
				__builder.OpenElement(161, "div");
				__builder.AddAttribute(162, "class", "overflow-hidden cursor-pointer flex items-center justify-center");
				__builder.OpenElement(163, "img");
				__builder.AddAttribute(164, "src", GetIconUrlFromPath(iconName));
				__builder.AddAttribute(165, "class", "w-full h-auto object-contain");
				__builder.AddAttribute(166, "title", Path.GetFileNameWithoutExtension(iconName));
				__builder.AddAttribute(167, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
				{
					await SetIconAsync(iconName);
				}));
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	// Suggestions Tab
	RenderFragment _suggestionsTabContent => __builder =>
	{
		__builder.OpenElement(168, "div");
		__builder.AddAttribute(169, "class", "flex-shrink-0 overflow-y-auto");
		__builder.AddContent(170, Localizer["SelectStockIconDialog.ShowingSuggestedIconsNotification", 0]);
		__builder.CloseElement();
		__builder.AddMarkupContent(171, "\n\t\t");
		__builder.OpenElement(172, "div");
		__builder.AddAttribute(173, "class", "flex-1 overflow-y-auto border border-vapp-border-subtle rounded-xl p-2");
		
		if (_iconFilePaths.Count == 0)
		{
			__builder.OpenElement(174, "div");
			__builder.AddContent(175, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(176, "div");
			__builder.AddAttribute(177, "class", "flex flex-wrap grid grid-cols-6 overscroll-contain gap-4");
			
			// Reads the same result set as Search; SetMode and Show have filled it from the
			// thought's name and label.
			foreach (var iconName in _searchIcons)
			{
				__builder.OpenElement(178, "div");
				__builder.AddAttribute(179, "class", "overflow-hidden cursor-pointer flex items-center justify-center");
				__builder.OpenElement(180, "img");
				__builder.AddAttribute(181, "src", GetIconUrlFromPath(iconName));
				__builder.AddAttribute(182, "class", "w-full h-auto object-contain");
				__builder.AddAttribute(183, "title", Path.GetFileNameWithoutExtension(iconName));
				__builder.AddAttribute(184, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
				{
					await SetIconAsync(iconName);
				}));
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	// Random Tab
	RenderFragment _randomTabContent => __builder =>
	{
		__builder.OpenElement(185, "div");
		__builder.AddAttribute(186, "class", "flex-shrink-0 overflow-y-auto");
		__builder.OpenElement(187, "button");
		__builder.AddAttribute(188, "class", "btn");
		__builder.AddAttribute(189, "style", "box-shadow: none;");
		// Lets phone users draw a new random set without leaving the tab.
		__builder.AddAttribute(190, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShuffleRandom));
		__builder.AddContent(191, Localizer["SelectStockIconDialog.Shuffle", 0]);
		__builder.CloseElement();
		__builder.AddMarkupContent(192, "\n\t\t\t");
		__builder.OpenElement(193, "div");
		__builder.AddAttribute(194, "class", "pt-2");
		__builder.AddContent(195, Localizer["SelectStockIconDialog.ClickShuffleIconsSuggestion", 0]);
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(196, "\n\t\t");
		__builder.OpenElement(197, "div");
		__builder.AddAttribute(198, "class", "flex-1 overflow-y-auto border border-vapp-border-subtle rounded-xl p-2");
		
		if (_iconFilePaths.Count == 0)
		{
			__builder.OpenElement(199, "div");
			__builder.AddContent(200, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(201, "div");
			__builder.AddAttribute(202, "class", "flex flex-wrap grid grid-cols-6 overscroll-contain gap-4");
			
			foreach (var iconName in _randomIcons)
			{
				__builder.OpenElement(203, "div");
				__builder.AddAttribute(204, "class", "overflow-hidden cursor-pointer flex items-center justify-center");
				__builder.OpenElement(205, "img");
				__builder.AddAttribute(206, "src", GetIconUrlFromPath(iconName));
				__builder.AddAttribute(207, "class", "w-full h-auto object-contain");
				__builder.AddAttribute(208, "title", Path.GetFileNameWithoutExtension(iconName));
				__builder.AddAttribute(209, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
				{
					await SetIconAsync(iconName);
				}));
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	// Recent Tab
	RenderFragment _recentTabContent => __builder =>
	{
		__builder.OpenElement(210, "div");
		__builder.AddAttribute(211, "class", "flex-shrink-0 overflow-y-auto");
		__builder.AddContent(212, Localizer["SelectStockIconDialog.ShowingRecentIconsNotification", 0]);
		__builder.CloseElement();
		__builder.AddMarkupContent(213, "\n\t\t");
		__builder.OpenElement(214, "div");
		__builder.AddAttribute(215, "class", "flex-1 overflow-y-auto border border-vapp-border-subtle rounded-xl p-2");
		
		if (_iconFilePaths.Count == 0)
		{
			__builder.OpenElement(216, "div");
			__builder.AddContent(217, Localizer["SelectStockIconDialog.StockIconsMissing", 0]);
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(218, "div");
			__builder.AddAttribute(219, "class", "flex flex-wrap grid grid-cols-6 overscroll-contain gap-4");
			
			// Shows picks from earlier selections in this dialog instance, newest first.
			foreach (var iconName in _recentIcons)
			{
				__builder.OpenElement(220, "div");
				__builder.AddAttribute(221, "class", "overflow-hidden cursor-pointer flex items-center justify-center");
				__builder.OpenElement(222, "img");
				__builder.AddAttribute(223, "src", GetIconUrlFromPath(iconName));
				__builder.AddAttribute(224, "class", "w-full h-auto object-contain");
				__builder.AddAttribute(225, "title", Path.GetFileNameWithoutExtension(iconName));
				__builder.AddAttribute(226, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
				{
					await SetIconAsync(iconName);
				}));
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	/// <summary>
	/// Builds the phone tabs first, so they exist even when no stock icons are present, then loads
	/// the tag index, scans categories and draws the first random set.
	/// </summary>
	protected override async Task InitializeAsync()
	{
		// Browse is the tab the phone panel opens on.
		_lastSelectedTab = Localizer["SelectStockIconDialog.Browse", 0];

		_tabs = new()
		{
			new() { Label = Localizer["SelectStockIconDialog.Browse", 0], Icon = "list", Content = _browseTabContent },
			new() { Label = Localizer["SelectStockIconDialog.Search", 0], Icon = "magnifying-glass", Content = _searchTabContent },
			new() { Label = Localizer["SelectStockIconDialog.Suggestions", 0], Icon = "brain-circuit", Content = _suggestionsTabContent },
			new() { Label = Localizer["SelectStockIconDialog.Random", 0], Icon = "shuffle", Content = _randomTabContent },
			new() { Label = Localizer["SelectStockIconDialog.Recent", 0], Icon = "clock-rotate-left", Content = _recentTabContent }
		};

		// Without a stock-icons folder, the method returns with _iconFilePaths empty, so every
		// grid shows the missing-icons notice and no random set is drawn.
		if (!Directory.Exists(ApplicationFilePathResolver.ResolveStockIconsDir()))
		{
			return;
		}

		// Scanning must come before ShuffleRandom, which draws only from categories already in
		// _iconFilePaths.
		await ReadIconsAndTagsJsonAsync();
		RescanCategories();

		ShuffleRandom();
	}

	/// Scans the stock-icons folder first and then, on Electron only, a
	/// custom-icons folder next to it.
	private void RescanCategories()
	{
		// Without a stock-icons folder nothing is scanned and the categories stay as they are.
		if (!Directory.Exists(ApplicationFilePathResolver.ResolveStockIconsDir()))
		{
			return;
		}

		// Both maps are rebuilt from scratch, so a folder deleted since the last scan disappears
		// from the menu.
		_iconFilePaths.Clear();
		_customCategories.Clear();

		// Collect categories from stock-icons
		var sorted = new List<(string displayKey, bool isCustom, string folderPath, string folderName)>();
		// Each direct subfolder of the stock-icons folder becomes a category whose display key is
		// the folder name.
		foreach (var dir in Directory.GetDirectories(ApplicationFilePathResolver.ResolveStockIconsDir()))
		{
			var dirName = Path.GetFileName(dir);
			sorted.Add((dirName, false, dir, dirName));
		}

		// Collect categories from custom-icons
		if (BackendPlatformInfo.IsElectron)
		{
			// Custom categories are recorded with their real folder name, which may differ from
			// the display key if a name collision forces a suffix.
			var customBase = ApplicationFilePathResolver.ResolveCustomIconsDir();
			if (Directory.Exists(customBase))
			{
				// Holds the display keys already taken, ignoring case, so a custom folder that
				// shares a name with a stock one gets a distinct key.
				var existingNames = new HashSet<string>(sorted.Select(c => c.displayKey), StringComparer.OrdinalIgnoreCase);

				// Files directly in the root of custom-icons
				// are shown in a "Custom" pseudo-folder
				if (HasIconFiles(customBase))
				{
					// With a stock "Custom" folder, the root custom files appear as "Custom
					// (Custom)"; without one, they appear as "Custom". The empty folder name marks
					// them as the root.
					string displayName = existingNames.Contains("Custom") ? "Custom (Custom)" : "Custom";
					existingNames.Add(displayName);
					sorted.Add((displayName, true, customBase, string.Empty));
				}

				foreach (var dir in Directory.GetDirectories(customBase))
				{
					var dirName = Path.GetFileName(dir);
					// For example, a custom "Animals" folder next to a stock "Animals" folder, or
					// beside "animals" since the check ignores case, is shown as "Animals
					// (Custom)".
					string displayName = existingNames.Contains(dirName) ? dirName + " (Custom)" : dirName;
					existingNames.Add(displayName);
					sorted.Add((displayName, true, dir, dirName));
				}
			}
		}

		// Sort all categories alphabetically regardless of origin
		sorted.Sort(static (a, b) => string.Compare(a.displayKey, b.displayKey, StringComparison.OrdinalIgnoreCase));

		// Stock categories list only SVG files, while custom categories also list PNG files; only
		// the file name is kept.
		foreach (var (displayKey, isCustom, folderPath, folderName) in sorted)
		{
			var iconsInCategory = new List<string>();
			foreach (var file in Directory.GetFiles(folderPath, "*.svg"))
			{
				iconsInCategory.Add(Path.GetFileName(file));
			}
			if (isCustom)
			{
				foreach (var file in Directory.GetFiles(folderPath, "*.png"))
				{
					iconsInCategory.Add(Path.GetFileName(file));
				}
			}

			// A folder without usable icons gets no entry, so no empty category can be selected.
			if (iconsInCategory.Count == 0)
			{
				continue;
			}

			if (isCustom)
			{
				// Record even if the folder is the root (folderName is empty)
				_customCategories[displayKey] = folderName;
			}
			_iconFilePaths[displayKey] = iconsInCategory;
		}

		// If the previously selected category disappeared (e.g. user removed
		// all its icons), fall back to the first available category so the
		// Browse tab doesn't sit on an empty key.
		if (_selectedCategory == null || !_iconFilePaths.ContainsKey(_selectedCategory))
		{
			// Keeps the current category when it still exists; otherwise the first key is chosen,
			// or null when no category has icons.
			_selectedCategory = _iconFilePaths.Keys.FirstOrDefault();
		}
	}

	/// <summary>
	/// Looks only at the folder's top level, so icons in subfolders do not make the root "Custom"
	/// category appear.
	/// </summary>
	private static bool HasIconFiles(string folderPath)
	{
		return Directory.EnumerateFiles(folderPath, "*.svg", SearchOption.TopDirectoryOnly).Any() ||
			   Directory.EnumerateFiles(folderPath, "*.png", SearchOption.TopDirectoryOnly).Any();
	}

	/// <summary>
	/// Maps a display key back to its source folder. For example, stock "Animals" and "cat.svg"
	/// give prefix + "/stock-icons/Animals/cat.svg", while a root custom key with "a.png" gives
	/// prefix + "/custom-icons-root/a.png".
	/// </summary>
	private string GetIconUrl(string displayCategory, string iconName)
	{
		if (_customCategories.TryGetValue(displayCategory, out string folderName))
		{
			if (folderName.Length == 0)
			{
				return VC.ResourcePrefix + "/custom-icons-root/" + iconName;
			}
			return $"{VC.ResourcePrefix}/custom-icons/{folderName}/{iconName}";
		}

		return $"{VC.ResourcePrefix}/stock-icons/{displayCategory}/{iconName}";
	}

	/// <summary>
	/// Splits a stored "category/file" path; for example, "Animals/cat.svg" becomes category
	/// "Animals" and name "cat.svg", and a path with no folder gets an empty category.
	/// </summary>
	private string GetIconUrlFromPath(string categoryAndFile)
	{
		var category = Path.GetDirectoryName(categoryAndFile) ?? string.Empty;
		var iconName = Path.GetFileName(categoryAndFile);
		return GetIconUrl(category, iconName);
	}

	/// <summary>
	/// Loads the two index files only while the shared path list is empty, so in practice one
	/// dialog instance loads them and later instances reuse them. When "_icons.json" is absent,
	/// nothing is read and tag searches find no icons.
	/// </summary>
	private async Task ReadIconsAndTagsJsonAsync()
	{
		if (iconPathIndex.Count == 0)
		{
			string iconsPath = Path.Combine(ApplicationFilePathResolver.ResolveStockIconsDir(), "_icons.json");
			if (File.Exists(iconsPath))
			{
				iconPathIndex = JsonConvert.DeserializeObject<List<string>>(await File.ReadAllTextAsync(iconsPath));
				tagToIconIndex = JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(await File.ReadAllTextAsync(Path.Combine(ApplicationFilePathResolver.ResolveStockIconsDir(), "_tags.json")));
			}
		}
	}

	/// <summary>
	/// Static, so they are shared by every dialog instance in the process. The tag index maps a
	/// lowercase tag to positions in the path list, and each path lacks the ".svg" extension.
	/// </summary>
	static List<string> iconPathIndex = new();
	static Dictionary<string, List<int>> tagToIconIndex = new();

	/// <summary>
	/// Flattens every category into "category/file" paths and runs a partial Fisher-Yates shuffle
	/// over only the first IconGridCount positions. The result is a uniform random pick of up to 72
	/// icons without repeats.
	/// </summary>
	private void ShuffleRandom()
	{
		// Clear out any stored random set to start fresh
		_randomIcons.Clear();

		// Check if there's anything to choose from; if not, bail out
		if (_iconFilePaths.Count == 0)
		{
			return;
		}

		// First, collect ALL icon paths from every category into one big list (prefixed by the category)
		List<string> allIconsFlat = new List<string>();
		foreach (var kvp in _iconFilePaths)
		{
			// "kvp.Key" is the category key, "kvp.Value" is a list of icon file names
			var categoryName = kvp.Key;
			var iconList = kvp.Value;

			// If this category somehow has no icons, just skip it
			if (iconList == null || iconList.Count == 0)
			{
				continue;
			}

			foreach (var iconName in iconList)
			{
				var fullPath = Path.Combine(categoryName, iconName);
				allIconsFlat.Add(fullPath);
			}
		}

		// If we failed to gather any icons at all (super unlikely, but let's handle it gracefully)
		if (allIconsFlat.Count == 0)
		{
			return;
		}

		// Shuffle that entire list and pick the first 72 (or fewer, if needed)
		var totalNeeded = Math.Min(IconGridCount, allIconsFlat.Count);

		// With 100 icons, 72 slots are filled and slot i swaps with a random index from i to 99;
		// with only 10 icons, totalNeeded is 10 and the whole list is shuffled.
		for (int i = 0; i < totalNeeded; i++)
		{
			// Pick a random position from i..end (classic Fisher-Yates partial shuffle)
			int randomIndex = Random.Shared.Next(i, allIconsFlat.Count);

			// Swap allIconsFlat[i] with allIconsFlat[randomIndex] to randomize the first chunk
			var temp = allIconsFlat[i];
			allIconsFlat[i] = allIconsFlat[randomIndex];
			allIconsFlat[randomIndex] = temp;

			// Now add this chosen icon to our final random set
			_randomIcons.Add(allIconsFlat[i]);
		}
	}

	/// <summary>
	/// Fills _searchIcons in three stages: exact tag matches, then tags that start with a query
	/// word, then tags that are a prefix of a query word. The second and third stages run only
	/// while fewer than 72 results exist.
	/// </summary>
	private void QueryChanged()
	{
		_searchIcons.Clear();

		string query;
		// Only Search mode uses the typed text; any other mode, in practice Suggestions, builds
		// the query from the thought's cleaned name and label.
		if (_selectedViewMode == ViewMode.Search)
		{
			// Only user search query
			query = _queryText;
		}
		else
		{
			// User thought name and label
			query = _thought.CleanedUpName + " " + _thought.Label;
		}

		// Convert the user's query to lowercase and split into unique, lowercase words
		var queryWords = query.ToLowerInvariant()
							  .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

		// 1) EXACT MATCH => tag equals the word
		foreach (var word in queryWords)
		{
			// For each tag in your tagToIconIndex dictionary:
			foreach (var kvp in tagToIconIndex)
			{
				var tagKey = kvp.Key; // the dictionary key, e.g. "tree"

				// If the tagKey is exactly the same as our query word:
				if (tagKey == word)
				{
					// Get the list of icon indexes
					foreach (var iconIndex in kvp.Value)
					{
						// Looks up the icon's path and appends ".svg" to get the
						// "category/file.svg" form the grids and SetIconAsync expect. This exact
						// stage has no cap, so it can yield more than 72 icons.
						var iconPath = iconPathIndex[iconIndex];
						_searchIcons.Add(iconPath + ".svg");
					}
				}
			}
		}

		// 2) PREFIX MATCH => tag starts with the word (only if we still need more icons)
		if (_searchIcons.Count < IconGridCount)
		{
			// For example, the word "tre" matches the tag "tree"; a word with the same spelling as
			// a tag also matches here, but the set ignores icons already added.
			foreach (var word in queryWords)
			{
				foreach (var kvp in tagToIconIndex)
				{
					var tagKey = kvp.Key;
					if (tagKey.StartsWith(word))
					{
						foreach (var iconIndex in kvp.Value)
						{
							var iconPath = iconPathIndex[iconIndex];
							_searchIcons.Add(iconPath + ".svg");
						}
					}

					// Early exit if we've reached 72
					if (_searchIcons.Count >= IconGridCount)
					{
						// The check runs only after a whole tag's list has been added, so the
						// count can end up above 72.
						break;
					}
				}

				if (_searchIcons.Count >= IconGridCount)
				{
					break;
				}
			}
		}

		// 3) REVERSE PREFIX MATCH => the query word starts with the tag (only if we still need more icons)
		if (_searchIcons.Count < IconGridCount)
		{
			// For example, the query word "trees" matches the tag "tree", which catches plurals
			// and other longer forms of a tag.
			foreach (var word in queryWords)
			{
				foreach (var kvp in tagToIconIndex)
				{
					var tagKey = kvp.Key;
					if (word.StartsWith(tagKey))
					{
						foreach (var iconIndex in kvp.Value)
						{
							var iconPath = iconPathIndex[iconIndex];
							_searchIcons.Add(iconPath + ".svg");
						}
					}

					// Early exit if we've reached 72
					if (_searchIcons.Count >= IconGridCount)
					{
						break;
					}
				}

				if (_searchIcons.Count >= IconGridCount)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// Switching to Search or Suggestions recomputes results at once, because the two modes take
	/// their query from different sources.
	/// </summary>
	private void SetMode(ViewMode mode)
	{
		_selectedViewMode = mode;
		if (mode == ViewMode.Search || mode == ViewMode.Suggestions)
		{
			QueryChanged();
		}
	}

	/// <summary>
	/// Takes a display key from the menu; the grid reads it on the next render.
	/// </summary>
	private void SelectCategory(string categoryName)
	{
		_selectedCategory = categoryName;
	}

	/// <summary>
	/// The thought is stored before anything else, because QueryChanged and SetIconAsync read it.
	/// </summary>
	public void Show(WelreLio.Core.Model.Thought thought)
	{
		_thought = thought;

		// Needs _baseDialog from a prior render; opening happens before the rescan, so the dialog
		// appears even while the folders are being read.
		_baseDialog.Show();

		// Re-scan categories every time the dialog opens so any newly added
		// custom category folder shows up without an app restart.
		RescanCategories();

		// When the index is not loaded yet, loading runs off the UI thread. The rescan, search
		// and refresh then run through InvokeAsync, because they touch state the renderer reads.
		if (iconPathIndex.Count == 0)
		{
			// Runs without being awaited, so Show returns at once; any exception is passed to
			// EnableExceptionLogging under the given name instead of reaching the caller.
			Task.Run(async () =>
			{
				await ReadIconsAndTagsJsonAsync();

				await InvokeAsync(() =>
				{
					RescanCategories();
					QueryChanged();
					StateHasChanged();
				});
			}).EnableExceptionLogging("SelectStockIconDialog.Show");
		}
		else
		{
			QueryChanged();
		}
	}

	/// <summary>
	/// Resolves the picked "category/file" path to a file on disk, renders it to PNG bytes, uploads
	/// it for the thought, then hides the dialog and records the pick in Recent.
	/// </summary>
	private async Task SetIconAsync(string name)
	{
		string iconPath;

		// For example, "Animals (Custom)/dog.png" gives category "Animals (Custom)" and name
		// "dog.png".
		var categoryName = Path.GetDirectoryName(name) ?? string.Empty;
		var iconName = Path.GetFileName(name);

		// A custom display key maps to its real folder, so "Animals (Custom)" resolves to the
		// custom "Animals" folder, and an empty folder name points at the custom root.
		if (_customCategories.TryGetValue(categoryName, out string folderName))
		{
			var customBase = ApplicationFilePathResolver.ResolveCustomIconsDir();
			iconPath = folderName.Length == 0
				? Path.Combine(customBase, iconName)
				: Path.Combine(customBase, folderName, iconName);
		}
		else
		{
			// Stock display keys equal the folder names, so the stored path is joined directly
			// onto the stock-icons folder.
			iconPath = Path.Combine(ApplicationFilePathResolver.ResolveStockIconsDir(), name);
		}

		SKBitmap skBitmap;
		// SVG files are rasterized at 200 by 200, while other files, the custom PNGs, are decoded
		// from a file stream.
		if (iconPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
		{
			skBitmap = WelreLio.SkiaCommon.SvgLoader.Load(iconPath, 200, 200);
		}
		else
		{
			using var stream = File.OpenRead(iconPath);
			skBitmap = WelreLio.SkiaCommon.SkiaUtilities.LoadImageFromStream(stream);
		}

		// Encode without arguments writes PNG in SkiaSharp, so the upload is PNG whatever the
		// source format.
		using var pngData = SKImage.FromBitmap(skBitmap).Encode();
		await using var stream2 = new MemoryStream();
		pngData.SaveTo(stream2);
		// Rewinds the stream after writing, so the upload reads from the start instead of from the
		// end.
		stream2.Position = 0;

		await BrainContext.SetThoughtIconAsync(_thought.Id, stream2);

		// Drops the thought's cached icon image so the next request fetches the new one.
		ImageRequestManager.RemoveFromCache(ClientInfo.ClientId, _thought.IconImageRequest, BrainContext.Brain.BrainVisibility);
		// The null-conditional call skips the notice when no guided module runner is available.
		GuidedModuleRunner?.NotifyEvent("stock-icon-selected");

		// Hides only after the upload and cache update finish; an exception in those steps leaves
		// the dialog open.
		_baseDialog.Hide();

		// Add to Recent
		_recentIcons.RemoveAll(s => s == name);
		// Moves the pick to the front; for example, a name at index 5 is removed and reinserted at
		// 0, and anything past the 144th entry is cut off.
		_recentIcons.Insert(0, name);
		if (_recentIcons.Count > MaxRecentIcons)
		{
			_recentIcons.RemoveRange(MaxRecentIcons, _recentIcons.Count - MaxRecentIcons);
		}
	}

	/// <summary>
	/// Maps the selected localized label back to a view mode, re-renders, and returns true in every
	/// case; a label that matches none of the five leaves the mode unchanged.
	/// </summary>
	bool TabSelectedHandler(string tab)
	{
		_lastSelectedTab = tab;
		if (tab == Localizer["SelectStockIconDialog.Browse", 0])
		{
			SetMode(ViewMode.Browse);
		}
		else if (tab == Localizer["SelectStockIconDialog.Search", 0])
		{
			SetMode(ViewMode.Search);
		}
		else if (tab == Localizer["SelectStockIconDialog.Suggestions", 0])
		{
			SetMode(ViewMode.Suggestions);
		}
		else if (tab == Localizer["SelectStockIconDialog.Random", 0])
		{
			SetMode(ViewMode.Random);
		}
		else if (tab == Localizer["SelectStockIconDialog.Recent", 0])
		{
			SetMode(ViewMode.Recent);
		}

		// Re-renders so the newly selected tab shows results for the mode just set.
		StateHasChanged();

		return true;
	}

	/// <summary>
	/// Relies on _tabbedPanel, which exists only after the phone layout has rendered.
	/// </summary>
	public void SelectTab(string tabId)
	{
		_tabbedPanel.SelectTab(tabId);
	}

	/// <summary>
	/// A null label goes to the panel as its initial tab on the next render.
	/// </summary>
	public void CloseTabs()
	{
		_lastSelectedTab = null;

		StateHasChanged();
	}

	/// <summary>
	/// The five modes each have a button on desktop and a tab on phones, and decide which result
	/// set the grid shows.
	/// </summary>
	private enum ViewMode
	{
		Browse,
		Search,
		Suggestions,
		Random,
		Recent
	}
}
