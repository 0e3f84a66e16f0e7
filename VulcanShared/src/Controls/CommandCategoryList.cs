using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using WelreLio.Core;
using WelreLio.Sys;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace VulcanShared.Controls
{
	/// <summary>
	/// A generic reusable component that displays commands grouped by category.
	/// Can be used in dialogs to show clickable commands organized by category.
	/// </summary>
	public class CommandCategoryList : VenusComponentBase
	{
		[Inject]
		private VulcanClientInfo ClientInfo { get; set; } = null!;

		[Inject]
		private VulcanInteractionManager InteractionManager { get; set; } = null!;

		[Inject]
		private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

		[Inject]
		private ILocalizer Localizer { get; set; } = null!;
		#region Component Parameters

		/// <summary>
		/// Optional filter to determine which commands to show. 
		/// If null, shows all commands from the regester.
		/// </summary>
		[Parameter]
		public Func<CommandBase, bool>? CommandFilter { get; set; }

		/// <summary>
		/// Optional template to customize how each command is displayed.
		/// If null, uses default rendering with icon and display name.
		/// </summary>
		[Parameter]
		public RenderFragment<CommandBase>? CommandRowTemplate { get; set; }

		/// <summary>
		/// Event callback that gets invoked when a clickable command is clicked.
		/// </summary>
		[Parameter]
		public EventCallback<CommandBase> OnCommandClicked { get; set; }

		/// <summary>
		/// Optional function to determine if a command should be clickable.
		/// If null, all commands are clickable.
		/// </summary>
		[Parameter]
		public Func<CommandBase, bool>? IsCommandClickable { get; set; }

		/// <summary>
		/// Whether to show the expand/collapse all button.
		/// </summary>
		[Parameter]
		public bool ShowExpandCollapseAll { get; set; } = false;

		/// <summary>
		/// Optional header content to render above the search box.
		/// </summary>
		[Parameter]
		public RenderFragment? HeaderContent { get; set; }

		/// <summary>
		/// Optional function to filter which commands are shown.
		/// This filter is applied in addition to any other filtering (like search).
		/// </summary>
		[Parameter]
		public Func<CommandBase, bool>? AdditionalFilter { get; set; }

		/// <summary>
		/// Optional content to render at the bottom of the categories list.
		/// This allows you to add additional controls below the scrollable list.
		/// </summary>
		[Parameter]
		public RenderFragment? AfterCategoriesContent { get; set; }

		/// <summary>
		/// Placeholder text of the search box.
		/// </summary>
		[Parameter]
		public string SearchPlaceholder { get; set; } = "Search...";

		/// <summary>
		/// Message shown when a search matches no commands.
		/// </summary>
		[Parameter]
		public string NoResultsMessage { get; set; } = "No matching commands";

		/// <summary>
		/// Message shown when there are no commands to display.
		/// </summary>
		[Parameter]
		public string NoCommandsMessage { get; set; } = "No commands available";

		/// <summary>
		/// Whether to show the number of commands next to each category name.
		/// </summary>
		[Parameter]
		public bool ShowCategoryCount { get; set; } = true;
		#endregion

		#region Search State

		private string _searchQuery = "";
		/// <summary>
		/// Minimum search length required before filtering. Queries shorter than this
		/// will display all commands until the user keeps typing.
		/// </summary>
		private const int MinSearchLength = 2;
		#endregion

		/// <summary>
		/// Search counts as active only when the trimmed query has at least MinSearchLength
		/// characters. For example, " a " trims to "a" (length 1) and shows every command, while
		/// "at" filters.
		/// </summary>
		public bool IsSearchActive => !string.IsNullOrWhiteSpace(_searchQuery) && _searchQuery.Trim().Length >= MinSearchLength;

		// Data storage
		private Dictionary<string, List<CommandBase>> _commandsByCategory = new();
		private HashSet<string> _expandedCategories = new();

		/// <summary>
		/// The filtered set is rebuilt from scratch on every access, and one render reads it up to
		/// three times, so it always reflects the current query and AdditionalFilter.
		/// </summary>
		private IEnumerable<KeyValuePair<string, List<CommandBase>>> FilteredCommandsByCategory => GetFilteredCommands();

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "flex flex-col gap-4 h-full");

			if (HeaderContent != null)
			{
				builder.AddContent(2, HeaderContent);
			}

			// Search box
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "relative");
			builder.OpenElement(5, "input");
			builder.AddAttribute(6, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
			builder.AddAttribute(7, "type", "text");
			builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
			builder.AddAttribute(9, "placeholder", SearchPlaceholder);
			builder.AddAttribute(10, "class", "text-input w-full pr-8");
			builder.AddAttribute(11, "value", BindConverter.FormatValue(_searchQuery));
			// The binder writes each keystroke into _searchQuery, and the re-render recomputes the
			// filtered list. SetUpdatesAttributeName keeps the rendered value in step with what
			// the user typed.
			builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchQuery = value, _searchQuery));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			// The clear button appears for any non-blank query, including one still too short to
			// filter.
			if (!string.IsNullOrWhiteSpace(_searchQuery))
			{
				builder.OpenElement(13, "button");
				builder.AddAttribute(14, "type", "button");
				builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
				builder.AddAttribute(16, "class", "absolute right-2 top-1/2 transform -translate-y-1/2 text-vapp-text-muted hover:text-vapp-text-primary text-sm");
				builder.AddMarkupContent(17, "<i class=\"fas fa-times\"></i>");
				builder.CloseElement();
			}
			builder.CloseElement();

			// Hint while the query is too short
			if (!string.IsNullOrWhiteSpace(_searchQuery) && _searchQuery.Trim().Length < MinSearchLength)
			{
				builder.OpenElement(18, "div");
				builder.AddAttribute(19, "class", "text-xs text-vapp-text-muted");
				builder.AddContent(20, Localizer.Format("SettingsDialog.MinimumCharsToSearch", MinSearchLength));
				builder.CloseElement();
			}

			// Expand/collapse all button
			if (!IsSearchActive && ShowExpandCollapseAll && FilteredCommandsByCategory.Any())
			{
				builder.OpenElement(21, "div");
				builder.AddAttribute(22, "class", "flex items-center gap-4");
				builder.OpenElement(23, "div");
				builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllCategories));
				builder.AddAttribute(25, "class", "btn-quiet w-fit");
				builder.OpenElement(26, "i");
				builder.AddAttribute(27, "class", "fas " + (HasAnyExpandedCategories() ? "fa-chevron-right" : "fa-chevron-down") + " mr-1");
				builder.CloseElement();
				builder.AddMarkupContent(28, " ");
				builder.AddContent(29, HasAnyExpandedCategories() ? Localizer["SettingsDialog.CollapseAll"] : Localizer["SettingsDialog.ExpandAll"]);
				builder.CloseElement();
				builder.CloseElement();
			}

			// Category list
			builder.OpenElement(30, "div");
			builder.AddAttribute(31, "class", "flex-1 min-h-0 overflow-y-auto border rounded border-vapp-border");

			// When AfterCategoriesContent is set, this branch is always taken, so neither
			// empty-state message is shown even if no category remains.
			if (FilteredCommandsByCategory.Any() || AfterCategoriesContent != null)
			{
				foreach (var category in FilteredCommandsByCategory)
				{
					builder.OpenElement(32, "div");
					builder.AddAttribute(33, "class", "border-b border-vapp-border last:border-b-0");

					// Category header
					builder.OpenElement(34, "div");
					builder.AddAttribute(35, "class", "flex items-center gap-2 px-3 py-2 font-semibold bg-vapp-surface-3 cursor-pointer hover:bg-vapp-btn-hover");
					builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCategory(category.Key)));
					builder.OpenElement(37, "i");
					builder.AddAttribute(38, "class", "fas " + (IsCategoryExpanded(category.Key) ? "fa-chevron-down" : "fa-chevron-right") + " text-xs");
					builder.CloseElement();

					if (IsSearchActive)
					{
						// Only the category name is highlighted; command rows show plain display
						// names.
						builder.AddContent(39, HighlightSearchInText(category.Key, _searchQuery));
					}
					else
					{
						builder.OpenElement(40, "span");
						builder.AddContent(41, category.Key);
						builder.CloseElement();
					}

					if (ShowCategoryCount)
					{
						builder.OpenElement(42, "span");
						builder.AddAttribute(43, "class", "text-vapp-text-muted text-sm");
						builder.AddContent(44, "(");
						builder.AddContent(45, category.Value.Count);
						builder.AddContent(46, ")");
						builder.CloseElement();
					}
					builder.CloseElement();

					// Commands of the category
					if (IsCategoryExpanded(category.Key) || IsSearchActive)
					{
						foreach (var command in category.Value)
						{
							var isClickable = IsCommandClickable?.Invoke(command) ?? true;

							builder.OpenElement(47, "div");
							builder.AddAttribute(48, "class", "px-3 py-2 pl-8 " + (isClickable ? "cursor-pointer hover:bg-vapp-surface-3" : "cursor-not-allowed opacity-60") + " transition ease-out duration-150");
							// The handler is attached to non-clickable rows as well;
							// HandleCommandClick ignores those clicks.
							builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleCommandClick(command, isClickable)));

							if (CommandRowTemplate != null)
							{
								builder.AddContent(50, CommandRowTemplate(command));
							}
							else
							{
								builder.OpenElement(51, "div");
								builder.AddAttribute(52, "class", "flex items-center gap-3");
								builder.OpenElement(53, "i");
								// Commands without an icon get the "question" icon.
								builder.AddAttribute(54, "class", Venus.Model.FontAwesomeHelper.GetFAIconClasses(command.FAIcon() ?? "question") + " w-4 text-center");
								builder.CloseElement();
								builder.AddMarkupContent(55, " ");
								builder.OpenElement(56, "span");
								builder.AddContent(57, GetCommandDisplayName(command));
								builder.CloseElement();
								builder.CloseElement();
							}
							builder.CloseElement();
						}
					}
					builder.CloseElement();
				}

				if (AfterCategoriesContent != null)
				{
					builder.AddContent(58, AfterCategoriesContent);
				}
			}
			else if (IsSearchActive)
			{
				builder.OpenElement(59, "div");
				builder.AddAttribute(60, "class", "flex items-center justify-center py-8 text-vapp-text-muted");
				builder.AddContent(61, NoResultsMessage);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(62, "div");
				builder.AddAttribute(63, "class", "flex items-center justify-center py-8 text-vapp-text-muted");
				builder.AddContent(64, NoCommandsMessage);
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.CloseElement();
		}

		/// <summary>
		/// Commands are loaded once here. A CommandFilter changed later has no effect until Refresh
		/// is called.
		/// </summary>
		protected override async Task InitializeAsync()
		{
			LoadCommands();
		}
		/// <summary>
		/// Rebuilds the groups with the current CommandFilter. Expanded state is kept, keyed by
		/// category name.
		/// </summary>
		public void Refresh()
		{
			LoadCommands();
			StateHasChanged();
		}
		public void ClearSearch()
		{
			_searchQuery = "";
			StateHasChanged();
		}

		private void LoadCommands()
		{
			_commandsByCategory.Clear();

			// Get all commands from the simplified register
			var allCommands = VulcanCommandManager.GetAllCommands(InteractionManager);

			// Apply filter if provided, otherwise include all commands
			foreach (var command in allCommands)
			{
				// Apply external filter first
				if (CommandFilter != null && !CommandFilter(command))
					continue;

				// Categorize by section extracted from command ID
				var category = GetCommandCategory(command);
				// The key is the translated section name, so two sections whose texts translate to
				// the same string merge into one group.
				if (!_commandsByCategory.ContainsKey(category))
				{
					_commandsByCategory[category] = new List<CommandBase>();
				}
				_commandsByCategory[category].Add(command);
			}

			// Sort commands within each category by display name
			foreach (var commandList in _commandsByCategory.Values)
			{
				// Rows within a category are ordered by display name, ignoring case.
				commandList.Sort((a, b) => string.Compare(
					GetCommandDisplayName(a),
					GetCommandDisplayName(b),
					StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// AdditionalFilter runs first, then the search. A category left with no commands is
		/// dropped at each stage, and the remaining categories are ordered by name.
		/// </summary>
		private IEnumerable<KeyValuePair<string, List<CommandBase>>> GetFilteredCommands()
		{
			var filtered = _commandsByCategory.AsEnumerable();

			// Apply additional filter first
			if (AdditionalFilter != null)
			{
				var tempFiltered = new Dictionary<string, List<CommandBase>>();
				foreach (var category in _commandsByCategory)
				{
					var filteredCommands = category.Value
						.Where(AdditionalFilter)
						.ToList();
					if (filteredCommands.Any())
					{
						tempFiltered[category.Key] = filteredCommands;
					}
				}
				filtered = tempFiltered;
			}

			// Apply search filter
			if (IsSearchActive)
			{
				// The query and the compared texts are both lowered with the invariant culture, so
				// Contains matches regardless of case.
				var query = _searchQuery.Trim().ToLowerInvariant();
				var searchFiltered = new Dictionary<string, List<CommandBase>>();
				
				foreach (var category in filtered)
				{
					// If the category name contains the query, every command of that category is
					// kept, not just the ones whose name or Id matches.
					var filteredCommands = category.Value
						.Where(cmd => CommandMatchesSearch(cmd, query) ||
									 category.Key.ToLowerInvariant().Contains(query))
						.ToList();

					if (filteredCommands.Any())
					{
						searchFiltered[category.Key] = filteredCommands;
					}
				}
				
				filtered = searchFiltered;
			}

			// Sort categories alphabetically
			return filtered.OrderBy(c => c.Key);
		}

		private bool CommandMatchesSearch(CommandBase command, string query)
		{
			var displayName = GetCommandDisplayName(command);
			var commandId = command.Id;

			// Direct search match
			return displayName.ToLowerInvariant().Contains(query) ||
				commandId.ToLowerInvariant().Contains(query);
		}

		/// <summary>
		/// A null command or empty Id goes to "Other". Otherwise the text before the first dot is
		/// looked up under "CommandSection."; for example, "Attachments.Open" looks up
		/// "CommandSection.Attachments". An Id with no dot uses the whole Id.
		/// </summary>
		public static string GetCommandCategory(CommandBase command)
		{
			if (command == null || string.IsNullOrEmpty(command.Id))
				return "Other";

			// Extract section from command ID (e.g., "Attachments.Open" -> "Attachments")
			var parts = command.Id.Split('.', 2);
			if (parts.Length > 0)
			{
				// Translate the section name
				return Localization.GetText($"CommandSection.{parts[0]}");
			}

			return "Other";
		}


		/// <summary>
		/// A null command yields an empty name. Lookups are tried in order: the key itself, then
		/// the key with "Alternate" appended, then the command Id.
		/// </summary>
		public static string GetCommandDisplayName(CommandBase command)
		{
			if (command == null)
				return "";

			// Try localized text first
			var localized = Localization.GetText(command.LocalizationIdForKeyboardMap);
			// A result is rejected when it is empty, contains a "{0}" placeholder, or starts with
			// "Commands.".
			if (!string.IsNullOrEmpty(localized) && !localized.Contains("{0}") && !localized.StartsWith("Commands."))
				return localized;

			// Try alternate localization
			var alternate = Localization.GetText(command.LocalizationIdForKeyboardMap + "Alternate");
			// The alternate text is not checked for "{0}".
			if (!string.IsNullOrEmpty(alternate) && !alternate.StartsWith("Commands."))
				return alternate;

			// Fallback to command ID
			return command.Id;
		}

		private void ToggleCategory(string category)
		{
			if (_expandedCategories.Contains(category))
			{
				_expandedCategories.Remove(category);
			}
			else
			{
				_expandedCategories.Add(category);
			}
			StateHasChanged();
		}

		private bool IsCategoryExpanded(string category)
		{
			return _expandedCategories.Contains(category);
		}

		/// <summary>
		/// If any category is open, all are collapsed; otherwise all are expanded.
		/// </summary>
		private void ToggleAllCategories()
		{
			if (HasAnyExpandedCategories())
			{
				_expandedCategories.Clear();
			}
			else
			{
				// This expands every loaded category, including ones currently hidden by
				// AdditionalFilter.
				foreach (var category in _commandsByCategory.Keys)
				{
					_expandedCategories.Add(category);
				}
			}
			StateHasChanged();
		}

		private bool HasAnyExpandedCategories()
		{
			return _expandedCategories.Any();
		}

		private async Task HandleCommandClick(CommandBase command, bool isClickable)
		{
			if (!isClickable)
				return;

			await OnCommandClicked.InvokeAsync(command);
		}

		private void OnSearchKeyDown(KeyboardEventArgs e)
		{
			// Search will happen automatically via the property getter
		}

		/// <summary>
		/// Only the first case-insensitive occurrence of the trimmed query is highlighted. For
		/// example, "Attachments" with query "tach" renders "At", a highlighted "tach", then
		/// "ments".
		/// </summary>
		public static RenderFragment HighlightSearchInText(string text, string searchQuery)
		{
			if (string.IsNullOrWhiteSpace(searchQuery) || string.IsNullOrWhiteSpace(text))
			{
				return builder =>
				{
					builder.AddContent(0, text);
				};
			}

			return builder =>
			{
				var query = searchQuery.Trim();
				// The highlighted slice is taken from the original text, so its casing is
				// preserved.
				var index = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);

				if (index < 0)
				{
					builder.AddContent(0, text);
					return;
				}

				var seq = 0;

				// Add text before match (un-highlighted)
				if (index > 0)
				{
					builder.AddContent(seq++, text.Substring(0, index));
				}

				// Add highlighted match
				builder.OpenElement(seq++, "span");
				builder.AddAttribute(seq++, "class", "bg-vapp-accent-warning/30");
				builder.AddContent(seq++, text.Substring(index, query.Length));
				builder.CloseElement();

				// Add text after match (un-highlighted)
				if (index + query.Length < text.Length)
				{
					builder.AddContent(seq++, text.Substring(index + query.Length));
				}
			};
		}
	}
}
