/*
 * Runs a report panel: a dropdown of report actions and saved reports, a simple/advanced switch, a
 * search input with filter prefixes, and a results list. InitializeAsync picks the report type
 * from user settings, subscribes to exclusive-filter requests and loads the saved report lists.
 * Saving turns the input's text into advanced query syntax and parses it into a SavedReport
 * attachment. Loading reads that attachment's JSON back and pushes its query into the input. Two
 * exclusive filters, duplicate thought names and paths to trim, skip the search input: they query
 * BrainContext directly, push results into ReportOutputControl, and keep the input disabled until
 * cleared.
 */
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using VulcanShared.Controls.Menus;
using VulcanShared.Model;

namespace VulcanShared.Controls
{
    /// <summary>
    /// Builds its render tree in code and implements IDisposable so that Dispose can remove the
    /// event handler that InitializeAsync adds to InteractionContext.
    /// </summary>
    public class ReportControl : VenusComponentBase, IDisposable
    {
        /// <summary>
        /// Supplied by an ancestor component; InitializeAsync, BrainContext and the selection
        /// helpers dereference it with ! and so need it to be set.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext? InteractionContext { get; set; }
        /// <summary>
        /// When true, BuildRenderTree drops the surface background and border classes and adds
        /// "pt-0" to the outer panel.
        /// </summary>
        [Parameter]
        public bool IsInsideDialog { get; set; }

        [Inject]
        private VulcanClientInfo ClientInfo { get; set; } = null!;
        [Inject]
        private ICoreBlobStore CoreBlobStore { get; set; } = null!;
        [Inject]
        private VenusSession VenusSession { get; set; } = null!;
        [Inject]
        private ILocalizer Localizer { get; set; } = null!;
        /// <summary>
        /// These localized labels are the values of the switch options and of _currentReportType,
        /// so every type check compares against the localizer's text and not against fixed strings.
        /// </summary>
        private string SimpleReport => Localizer["Report.Simple"];
        private string AdvancedReport => Localizer["Report.Advanced"];
        /// <summary>
        /// Comparison ignores case; while _currentReportType is still "" before InitializeAsync
        /// runs, neither IsSimpleReport nor IsAdvancedReport is true.
        /// </summary>
        private bool IsSimpleReport => string.Equals(_currentReportType, SimpleReport, StringComparison.InvariantCultureIgnoreCase);
        private bool IsAdvancedReport => string.Equals(_currentReportType, AdvancedReport, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Child component references filled by AddComponentReferenceCapture in BuildRenderTree;
        /// they stay null until the first render, and handlers that use ! on them rely on that
        /// render having happened.
        /// </summary>
        private ReportSearchInput? _reportSearchInput;
        /// <summary>
        /// The advanced branch and the simple branch of BuildRenderTree both capture into this
        /// field; only one of them is rendered at a time, so it points at whichever menu is
        /// showing.
        /// </summary>
        private SearchFilterPrefixMenu? _searchFilterPrefixMenu;
        private ReportOutputControl? _reportOutputControl;
        private SelectDropDownControl? _reportActionsMenu;
        private SimpleTextInputDialog? _saveReportDialog;
        private SimpleTextInputDialog? _renameSavedReportDialog;

        /// <summary>
        /// Rebuilt by GetSavedReportsAsync each time the actions menu opens; the names in this list
        /// are what ReportSelectItemClickedHandlerAsync searches when a non-legacy item is clicked.
        /// </summary>
        private List<Attachment> _savedReportAttachments = new();
        /// <summary>
        /// Dropdown items: localized action labels, "-----" separators, then saved report names.
        /// Action labels are checked first when an item is clicked, so an item equal to one of them
        /// is handled as that action.
        /// </summary>
        private List<string> _reportActionsList = new();
        /// <summary>
        /// Filled from GetReportsListAsync and shown in the nested dropdown, which is rendered only
        /// when this name list is non-empty.
        /// </summary>
        private List<Attachment> _legacySavedReportAttachments = new();
        private List<string> _legacySavedReportsList = new();
        /// <summary>
        /// The saved report last loaded or saved; null when none is active, which hides the rename,
        /// delete and clear actions and the edited marker.
        /// </summary>
        private CurrentSavedReport? _currentSavedReport;
        private string _currentReportType = "";
        /// <summary>
        /// Result limit for the two exclusive-filter reports. Activating or refreshing a filter
        /// resets it to 1000, and each load-more multiplies it by ten, giving 1000, 10000, 100000.
        /// </summary>
        private int _reportMaxResults = 1000;
        /// <summary>
        /// Sort order passed to the exclusive-filter reports; ReportOutputControl changes it
        /// through HandleSortOrderChangedAsync.
        /// </summary>
        private ReportSortOrder _reportSortOrder = ReportSortOrder.Name;
        /// <summary>
        /// Set in OnAfterRender, so the dropdown label built in BuildRenderTree reflects the state
        /// as it stood after the previous render.
        /// </summary>
        private bool _isSavedReportEdited;

        private BrainContext BrainContext => InteractionContext!.BrainContext;

        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.ReportControl");
        private const string KIND_FILTER_FORGOTTEN = "Forgotten";

        /// <summary>
        /// True only when the whole query is the kind filter with the value Forgotten and nothing
        /// else. GetSavedReportsAsync uses it to decide whether to offer deleting all forgotten
        /// thoughts.
        /// </summary>
        private bool IsForgottenFilterOnlyActive
        {
            get
            {
                // Before the search input has been captured, no filter can be active.
                if (_reportSearchInput == null) return false;

                string forgottenPrefix = SearchFilterPrefixMenu.GetFilterStringFromEnum(SearchFilterPrefix.Kind);

                // In advanced mode the raw text is compared. Apart from surrounding whitespace, it
                // must equal the kind prefix followed by Forgotten, in any letter case.
                if (IsAdvancedReport)
                {
                    string displayTrimmed = _reportSearchInput.DisplayQueryText?.Trim() ?? "";
                    return string.Equals(displayTrimmed, forgottenPrefix + KIND_FILTER_FORGOTTEN, StringComparison.InvariantCultureIgnoreCase);
                }

                // In simple mode the parsed model must hold exactly one prefix key, that key must
                // be the kind prefix, its list must have exactly one entry, and that entry's text
                // must be Forgotten in any case.
                var model = _reportSearchInput.SearchQueryModel;
                return model != null
                    && model.Count == 1
                    && model.TryGetValue(forgottenPrefix, out var infos)
                    && infos.Count == 1
                    && string.Equals(infos[0].DisplayText, KIND_FILTER_FORGOTTEN, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Emits two dialogs that stay hidden until shown (save-as and rename), then the panel. The
        /// panel has a header row with the actions dropdown and the type switch, and a search row
        /// with a refresh button. In advanced mode the icon-only filter menu sits above the search
        /// row. In simple mode the compact filter menu, the exclusive-filter chips and the
        /// active-filter chips sit below it. The output control comes last. The sequence numbers
        /// are fixed per call site so the renderer can diff consecutive renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SimpleTextInputDialog>(0);
            builder.AddComponentParameter(1, "Title", Localizer["SaveReportDialog.Title"]);
            builder.AddComponentParameter(2, "Description", Localizer["SaveReportDialog.Description"]);
            builder.AddComponentParameter(3, "Placeholder", Localizer["SaveReportDialog.Placeholder"]);
            builder.AddComponentParameter(4, "CustomSubmitButtonLabel", Localizer["Button.Save"]);
            // Submitting the save-as dialog calls SaveReportAsync without overwrite, so it always
            // writes a new attachment under the typed name.
            builder.AddComponentParameter(5, "OnSubmitAsync", new Func<string, Task>(reportName => SaveReportAsync(reportName)));
            builder.AddComponentReferenceCapture(6, value => _saveReportDialog = (SimpleTextInputDialog)value);
            builder.CloseComponent();

            builder.OpenComponent<SimpleTextInputDialog>(8);
            builder.AddComponentParameter(9, "Title", Localizer["SaveReportDialog.RenameTitle"]);
            // Rebuilt on every render so the rename dialog's description and prefilled text follow
            // whichever report is current; with none loaded both use "".
            builder.AddComponentParameter(10, "Description", Localizer.Format("SaveReportDialog.Description", _currentSavedReport?.Name ?? ""));
            builder.AddComponentParameter(11, "PrefillTextInputValue", _currentSavedReport?.Name ?? "");
            builder.AddComponentParameter(12, "CustomSubmitButtonLabel", Localizer["Button.Rename"]);
            builder.AddComponentParameter(13, "OnSubmitAsync", new Func<string, Task>(RenameCurrentSavedReportAsync));
            builder.AddComponentReferenceCapture(14, value => _renameSavedReportDialog = (SimpleTextInputDialog)value);
            builder.CloseComponent();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "flex flex-col justify-start " + (IsInsideDialog ? "" : "bg-vapp-surface-2 border-l border-t border-vapp-border") + " gap-2 h-full w-auto p-2 " + (IsInsideDialog ? "pt-0" : "") + " focus:outline-none");
            builder.AddAttribute(18, "aria-orientation", "vertical");
            builder.AddAttribute(19, "tabindex", "-1");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "flex flex-row items-center gap-2");

            builder.OpenComponent<SelectDropDownControl>(22);
            // Shows the loaded report's name, plus the localized edited marker when
            // _isSavedReportEdited is set; with no report loaded it shows the generic report
            // title.
            builder.AddComponentParameter(23, "Label", _currentSavedReport != null
                ? _currentSavedReport.Name + (_isSavedReportEdited ? " (" + Localizer["Report.Edited"] + ")" : "")
                : Localizer["Report.Title"]);
            builder.AddComponentParameter(24, "MinWidth", "18rem");
            builder.AddComponentParameter(25, "Items", _reportActionsList);
            // Opening the menu reloads the saved reports and rebuilds the action list, so the list
            // reflects the current selection count, edited state and forgotten filter. The task is
            // not awaited; EnableExceptionLogging takes care of its failures.
            builder.AddComponentParameter(26, "OnMenuOpened", new Action(() => UpdateAsync().EnableExceptionLogging("ReportControl")));
            builder.AddComponentParameter(27, "ButtonBgClasses", "bg-vapp-btn hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(28, "ButtonBorderClasses", "border-vapp-border focus:border-vapp-accent-primary");
            builder.AddComponentParameter(29, "ButtonRingClasses", "focus:ring-1 focus:ring-offset-0 focus:ring-offset-vapp-accent-primary focus:ring-vapp-accent-primary");
            // Actions and saved report names arrive through the same callback; false marks a click
            // as coming from the main list, not from the legacy one.
            builder.AddComponentParameter(30, "OnItemClickedAsync", new Func<string, Task>(async reportName => await ReportSelectItemClickedHandlerAsync(reportName, false)));
            // Nested dropdown for the legacy reports; clicks there go to LoadLegacyReportAsync,
            // which loads from the legacy attachment list.
            builder.AddAttribute(31, "BottomRenderFragment", (RenderFragment)(bottomBuilder =>
            {
                if (_legacySavedReportsList.Count > 0)
                {
                    bottomBuilder.OpenComponent<SelectDropDownControl>(32);
                    bottomBuilder.AddComponentParameter(33, "Label", Localizer["Report.LegacySavedReports"]);
                    bottomBuilder.AddComponentParameter(34, "MinWidth", "18rem");
                    bottomBuilder.AddComponentParameter(35, "Items", _legacySavedReportsList);
                    bottomBuilder.AddComponentParameter(36, "OnItemClickedAsync", new Func<string, Task>(LoadLegacyReportAsync));
                    bottomBuilder.CloseComponent();
                }
            }));
            builder.AddComponentReferenceCapture(37, value => _reportActionsMenu = (SelectDropDownControl)value);
            builder.CloseComponent();

            builder.AddMarkupContent(38, "<div class=\"flex-1\"></div>");

            builder.OpenComponent<SwitchToggleControl>(39);
            // The switch starts on the current type; HandleReportTypeChanged converts the query
            // text when the user flips it.
            builder.AddComponentParameter(40, "InitialOption", _currentReportType);
            builder.AddComponentParameter(41, "Option1", SimpleReport);
            builder.AddComponentParameter(42, "Option2", AdvancedReport);
            builder.AddComponentParameter(43, "OnSelectionChanged", new Action<string>(HandleReportTypeChanged));
            builder.AddComponentParameter(44, "TextSize", "text-xs");
            builder.CloseComponent();

            builder.CloseElement();

            // Advanced mode puts the icon-only filter menu above the search row.
            if (IsAdvancedReport)
            {
                builder.OpenComponent<SearchFilterPrefixMenu>(45);
                builder.AddComponentParameter(46, "HandleFilterPrefixClickedCallback", EventCallback.Factory.Create<string>(this, HandleFilterPrefixClickedAsync));
                builder.AddComponentParameter(47, "ShowIconsOnly", true);
                builder.AddComponentParameter(48, "IsInReportControl", true);
                builder.AddComponentReferenceCapture(49, value => _searchFilterPrefixMenu = (SearchFilterPrefixMenu)value);
                builder.CloseComponent();
            }

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "flex flex-row items-center gap-2");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "flex-1");
            builder.OpenComponent<ReportSearchInput>(54);
            builder.AddComponentParameter(55, "SearchInputId", "reportInputControl");
            builder.AddComponentParameter(56, "Placeholder", Localizer["Report.SearchPlaceholder"]);
            // The input is told which syntax to use; its filter fragment is shown only outside
            // simple mode.
            builder.AddComponentParameter(57, "IsSimpleSearch", IsSimpleReport);
            builder.AddComponentParameter(58, "ShowFilterFragment", !IsSimpleReport);
            // Typing and clicking into the input both end any exclusive filter, because those
            // filters keep their own results in the output control.
            builder.AddComponentParameter(59, "OnQueryChanged", new Action(HandleSearchInputClickedOrQueryChanged));
            builder.AddComponentParameter(60, "OnSearchInputClicked", new Action(HandleSearchInputClickedOrQueryChanged));
            builder.AddComponentReferenceCapture(61, value => _reportSearchInput = (ReportSearchInput)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<CompactButton>(63);
            builder.AddComponentParameter(64, "FAIcon", "rotate-right");
            builder.AddComponentParameter(65, "Tooltip", Localizer["Report.RerunQuery"]);
            builder.AddComponentParameter(66, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            // Refresh reruns whichever exclusive filter is active, or else asks the search input
            // to run its query again.
            builder.AddComponentParameter(67, "OnClickCallback", EventCallback.Factory.Create(this, HandleRefreshClicked));
            builder.CloseComponent();

            builder.CloseElement();

            // Simple mode puts the compact filter menu, the exclusive-filter chips and the
            // active-filter chips below the search row.
            if (IsSimpleReport)
            {
                builder.OpenComponent<SearchFilterPrefixMenu>(68);
                builder.AddComponentParameter(69, "HandleFilterPrefixClickedCallback", EventCallback.Factory.Create<string>(this, HandleFilterPrefixClickedAsync));
                builder.AddComponentParameter(70, "ShowIconsOnly", false);
                builder.AddComponentParameter(71, "IsInReportControl", true);
                builder.AddComponentParameter(72, "IsCompactView", true);
                // Reads the flag from the menu captured during the previous render; while an
                // exclusive filter is active, every filter in the menu is disabled.
                builder.AddComponentParameter(73, "DisableAllFilters", _searchFilterPrefixMenu?.IsExclusiveFilterActive ?? false);
                builder.AddComponentReferenceCapture(74, value => _searchFilterPrefixMenu = (SearchFilterPrefixMenu)value);
                builder.CloseComponent();

                // Chip naming the active duplicate-names filter, with a close button that ends the
                // filter and clears its results.
                if (_searchFilterPrefixMenu?.IsDuplicateThoughtNamesFilterActive ?? false)
                {
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "p-2 space-y-1");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "flex items-center gap-2 text-sm");
                    builder.OpenElement(79, "span");
                    builder.AddAttribute(80, "class", "font-semibold");
                    builder.AddContent(81, Localizer["SearchFilterPrefixMenu.DuplicateThoughtNames"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "<div class=\"flex-1\"></div>");
                    builder.OpenComponent<CompactButton>(83);
                    builder.AddComponentParameter(84, "FAIcon", "xmark");
                    builder.AddComponentParameter(85, "Class", "right-2");
                    builder.AddComponentParameter(86, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                    builder.AddComponentParameter(87, "OnClickCallback", EventCallback.Factory.Create(this, ClearDuplicateThoughtNamesFilter));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The same chip for the paths-to-trim filter.
                if (_searchFilterPrefixMenu?.IsPathsToTrimFilterActive ?? false)
                {
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "p-2 space-y-1");
                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "flex items-center gap-2 text-sm");
                    builder.OpenElement(92, "span");
                    builder.AddAttribute(93, "class", "font-semibold");
                    builder.AddContent(94, Localizer["SearchFilterPrefixMenu.PathsToTrim"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(95, "<div class=\"flex-1\"></div>");
                    builder.OpenComponent<CompactButton>(96);
                    builder.AddComponentParameter(97, "FAIcon", "xmark");
                    builder.AddComponentParameter(98, "Class", "right-2");
                    builder.AddComponentParameter(99, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
                    builder.AddComponentParameter(100, "OnClickCallback", EventCallback.Factory.Create(this, ClearPathsToTrimFilter));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Filter chips appear only when the parsed query model has entries and no
                // exclusive filter is active. Every callback forwards to the search input, which
                // owns the model.
                if (_reportSearchInput?.SearchQueryModel != null && _reportSearchInput.SearchQueryModel.Any())
                {
                    if (!(_searchFilterPrefixMenu?.IsExclusiveFilterActive ?? false))
                    {
                        builder.OpenComponent<ActiveFiltersDisplay>(101);
                        builder.AddComponentParameter(102, "SearchQueryModel", _reportSearchInput.SearchQueryModel);
                        builder.AddComponentParameter(103, "GetFilterRenderFragmentForPrefix", new Func<SearchFilterPrefix, string, RenderFragment>(_reportSearchInput.GetFilterRenderFragmentForPrefix));
                        builder.AddComponentParameter(104, "OnSetCurrentFilterPrefix", new Action<string>(prefix => _reportSearchInput.SetCurrentFilterPrefix(prefix)));
                        builder.AddComponentParameter(105, "OnRemoveFilter", new Action<string>(prefix => _reportSearchInput.RemoveFilterFromModel(prefix)));
                        builder.AddComponentParameter(106, "OnClearAll", new Action(() => _reportSearchInput.ClearSearchQueryModel()));
                        builder.AddComponentParameter(107, "OnQueryModelChanged", new Action(() => _reportSearchInput.HandleQueryModelChanged()));
                        builder.CloseComponent();
                    }
                }
            }

            // The output control receives the search input itself; while an exclusive filter is
            // active it hides the query text, and it calls back here for load-more and sort
            // changes.
            builder.OpenComponent<ReportOutputControl>(108);
            builder.AddComponentParameter(109, "ReportSearchInput", _reportSearchInput);
            builder.AddComponentParameter(110, "HideQueryText", _searchFilterPrefixMenu?.IsExclusiveFilterActive ?? false);
            builder.AddComponentParameter(111, "OnLoadMore", EventCallback.Factory.Create(this, HandleLoadMoreAsync));
            builder.AddComponentParameter(112, "OnSortOrderChanged", EventCallback.Factory.Create<ReportSortOrder>(this, HandleSortOrderChangedAsync));
            builder.AddComponentReferenceCapture(113, value => _reportOutputControl = (ReportOutputControl)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Picks the starting type from the user's saved default, so the simple/advanced choice
        /// persists between sessions through HandleReportTypeChanged.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            _currentReportType = ClientInfo.UserSettings.ReportDefaultIsAdvanced ? AdvancedReport : SimpleReport;

            // Dispose removes this handler; requests raised before this line are picked up from
            // PendingReportExclusiveFilter in OnAfterRender.
            InteractionContext!.ReportExclusiveFilterRequested += OnReportExclusiveFilterRequested;

            await UpdateAsync();
        }

        private void OnReportExclusiveFilterRequested(SearchFilterPrefix filter)
        {
            ActivateExclusiveFilter(filter);
        }

        /// <summary>
        /// Switches the panel to one exclusive filter. It resets both flags, clears and re-enables
        /// the input, and sets the requested flag. It then passes the filter's prefix string to
        /// HandleFilterPrefixClickedAsync. That method sees the flag set and runs the report, which
        /// disables the input again. Any other filter value sets no flag and falls through to the
        /// search input's prefix handling.
        /// </summary>
        private void ActivateExclusiveFilter(SearchFilterPrefix filter)
        {
            // Clear any pending filter to avoid re-applying on next render
            InteractionContext!.PendingReportExclusiveFilter = null;

            // The work goes through InvokeAsync so that state changes and StateHasChanged run on
            // the component's dispatcher whatever thread raised the request; the task is not
            // awaited here.
            InvokeAsync(new Func<Task>(async () =>
            {
                // Assumes the filter menu has already been captured by a render.
                _searchFilterPrefixMenu!.IsDuplicateThoughtNamesFilterActive = false;
                _searchFilterPrefixMenu.IsPathsToTrimFilterActive = false;

                // Clear the default search BEFORE setting the filter active,
                // so that ClearSearchQueryModel doesn't mistakenly disable the filter.
                _reportSearchInput?.ClearSearchQueryModel();
                _reportSearchInput?.SetInputDisabled(false);

                // Exactly one flag ends up set, and it must be set before the call below, because
                // HandleFilterPrefixClickedAsync decides between running and clearing by reading
                // it.
                if (filter == SearchFilterPrefix.PathsToTrim)
                {
                    _searchFilterPrefixMenu.IsPathsToTrimFilterActive = true;
                }
                else if (filter == SearchFilterPrefix.DuplicateThoughtNames)
                {
                    _searchFilterPrefixMenu.IsDuplicateThoughtNamesFilterActive = true;
                }

                string filterString = SearchFilterPrefixMenu.GetFilterStringFromEnum(filter);
                await HandleFilterPrefixClickedAsync(filterString);
                StateHasChanged();
            })).EnableExceptionLogging("ReportControl.ActivateExclusiveFilter");
        }

        /// <summary>
        /// Runs after every render, so the edited state always compares against what the search
        /// input showed in that render.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            _isSavedReportEdited = IsSavedReportEdited();

            // Check for pending exclusive filter on first render (when the user wasn't
            // on the report page when the event fired, the subscription was too late)
            if (firstRender && InteractionContext?.PendingReportExclusiveFilter is { } pendingFilter)
            {
                ActivateExclusiveFilter(pendingFilter);
            }
        }

        /// <summary>
        /// Reloads both saved report lists, then re-renders so the dropdown shows them.
        /// </summary>
        private async Task UpdateAsync()
        {
            await GetSavedReportsAsync();

            StateHasChanged();
        }

        /// <summary>
        /// Decides whether the active query differs from the loaded report's query. In simple mode,
        /// the saved advanced query is converted into a model and display text. The report counts
        /// as edited if the display text differs (case-sensitive, trimmed) or the models differ. In
        /// advanced mode the trimmed texts are compared, ignoring case. With no report loaded, the
        /// answer is false.
        /// </summary>
        private bool IsSavedReportEdited()
        {
            if (_currentSavedReport == null) return false;

            if (IsSimpleReport)
            {
                var queryModel = _reportSearchInput!.BuildSearchQueryModelFromAdvancedDisplayQuery(_currentSavedReport.Query, out string displayText);
                return !string.Equals(displayText.Trim(), _reportSearchInput!.DisplayQueryText.Trim())
                    || !ReportSearchInput.IsSameSearchQueryModel(_reportSearchInput!.SearchQueryModel, queryModel);
            }
            else
            {
                return !string.Equals(_currentSavedReport.Query.Trim(), _reportSearchInput!.DisplayQueryText.Trim(), StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Saves the new type as the user's default, then converts the current text into the other
        /// syntax. Advanced to simple: the input parses the text in simple mode and returns the
        /// display text. Simple to advanced: the text is rebuilt as an advanced query and given a
        /// trailing space when non-blank, so "tag:x" becomes "tag:x ". Picking the type that is
        /// already active converts nothing. In every case the output control receives the resulting
        /// text.
        /// </summary>
        private void HandleReportTypeChanged(string reportType)
        {
            string previousReportType = _currentReportType;
            // Read before _currentReportType changes, because the conversion needs to know the
            // previous type.
            string displayQueryText = _reportSearchInput!.DisplayQueryText;
            _currentReportType = reportType;
            ClientInfo.SetUserSettingAndSave(UserSettingType.ReportDefaultIsAdvanced, IsAdvancedReport);

            string updatedDisplayQueryText = displayQueryText;

            if (IsSimpleReport && previousReportType == AdvancedReport)
            {
                _reportSearchInput.UpdateDisplayQueryTextFromString(displayQueryText, true, out updatedDisplayQueryText);
            }
            else if (IsAdvancedReport && previousReportType == SimpleReport)
            {
                updatedDisplayQueryText = _reportSearchInput.BuildAdvancedQueryFromSimpleDisplayQuery(displayQueryText);
                if (!string.IsNullOrWhiteSpace(updatedDisplayQueryText) && !updatedDisplayQueryText.EndsWith(' '))
                {
                    updatedDisplayQueryText += " ";
                }
                _reportSearchInput.UpdateDisplayQueryTextFromString(updatedDisplayQueryText, false, out _);
            }

            _reportOutputControl!.UpdateDisplayQueryText(updatedDisplayQueryText);

            StateHasChanged();
        }

        /// <summary>
        /// Any interaction with the search input ends both exclusive filters.
        /// </summary>
        private void HandleSearchInputClickedOrQueryChanged()
        {
            DisableDuplicateThoughtNamesFilter();
            DisablePathsToTrimFilter();
            StateHasChanged();
        }

        /// <summary>
        /// Exclusive filters are rerun through HandleFilterPrefixClickedAsync with their flags
        /// still set, which also resets the result limit to 1000. Only when neither filter is
        /// active does the search input refresh.
        /// </summary>
        private async Task HandleRefreshClicked()
        {
            if (_searchFilterPrefixMenu?.IsDuplicateThoughtNamesFilterActive == true)
            {
                await HandleFilterPrefixClickedAsync("duplicatethoughtnames:");
            }
            else if (_searchFilterPrefixMenu?.IsPathsToTrimFilterActive == true)
            {
                await HandleFilterPrefixClickedAsync("pathstotrim:");
            }
            else
            {
                _reportSearchInput?.Refresh();
            }
        }

        /// <summary>
        /// Turns the duplicate-names flag off. If the filter was on and the output holds results,
        /// it sends empty event args to the output control to clear them. The input is re-enabled
        /// in every case.
        /// </summary>
        private void DisableDuplicateThoughtNamesFilter()
        {
            bool wasActive = _searchFilterPrefixMenu!.IsDuplicateThoughtNamesFilterActive;
            _searchFilterPrefixMenu.IsDuplicateThoughtNamesFilterActive = false;

            // Clear results and re-enable input if the filter was previously active
            if (_reportOutputControl?.SearchResults?.Count > 0 && wasActive)
            {
                _reportOutputControl?.HandleDisplaySearchResults(this, new DisplaySearchResultsEventArgs());
            }
            _reportSearchInput!.SetInputDisabled(false);
        }

        /// <summary>
        /// Close-button handler; the explicit StateHasChanged removes the chip on this render.
        /// </summary>
        private void ClearDuplicateThoughtNamesFilter()
        {
            DisableDuplicateThoughtNamesFilter();
            StateHasChanged();
        }

        /// <summary>
        /// Same steps as DisableDuplicateThoughtNamesFilter, for the paths-to-trim flag.
        /// </summary>
        private void DisablePathsToTrimFilter()
        {
            bool wasActive = _searchFilterPrefixMenu!.IsPathsToTrimFilterActive;
            _searchFilterPrefixMenu.IsPathsToTrimFilterActive = false;

            // Clear results and re-enable input if the filter was previously active
            if (_reportOutputControl?.SearchResults?.Count > 0 && wasActive)
            {
                _reportOutputControl?.HandleDisplaySearchResults(this, new DisplaySearchResultsEventArgs());
            }
            _reportSearchInput!.SetInputDisabled(false);
        }

        private void ClearPathsToTrimFilter()
        {
            DisablePathsToTrimFilter();
            StateHasChanged();
        }

        /// <summary>
        /// The two exclusive prefixes are matched ignoring case and never toggle anything here. The
        /// menu or ActivateExclusiveFilter has already set the flag. When the flag is set, the
        /// limit resets to 1000 and the report runs. When it is clear, the output is emptied and
        /// the input re-enabled. Any other prefix is handed to the search input when one exists.
        /// </summary>
        private async Task HandleFilterPrefixClickedAsync(string filterPrefix)
        {
            if (string.Equals(filterPrefix, "duplicatethoughtnames:", StringComparison.InvariantCultureIgnoreCase))
            {
                if (_searchFilterPrefixMenu!.IsDuplicateThoughtNamesFilterActive)
                {
                    _reportMaxResults = 1000;
                    await RunDuplicateThoughtNamesReportAsync();
                }
                else
                {
                    _reportOutputControl?.HandleDisplaySearchResults(this, new DisplaySearchResultsEventArgs());
                    _reportSearchInput!.SetInputDisabled(false);
                }
            }
            else if (string.Equals(filterPrefix, "pathstotrim:", StringComparison.InvariantCultureIgnoreCase))
            {
                if (_searchFilterPrefixMenu!.IsPathsToTrimFilterActive)
                {
                    _reportMaxResults = 1000;
                    await RunPathsToTrimReportAsync();
                }
                else
                {
                    _reportOutputControl?.HandleDisplaySearchResults(this, new DisplaySearchResultsEventArgs());
                    _reportSearchInput!.SetInputDisabled(false);
                }
            }
            else if (_reportSearchInput != null)
            {
                await _reportSearchInput.HandleFilterPrefixClicked(filterPrefix);
            }
        }

        /// <summary>
        /// A fresh Guid is passed on every call, and all access types are included. When the
        /// response is not a success, the method returns and the previous output stays.
        /// </summary>
        private async Task RunDuplicateThoughtNamesReportAsync()
        {
            var reportResp = await BrainContext.GetDuplicateNameThoughtsByFilterAsync(
                Guid.NewGuid(), _reportMaxResults, _reportSortOrder, ReportThoughtAccessType.All, "");

            if (!reportResp.IsSuccess())
                return;

            await DisplayFilterReportResultsAsync(reportResp, Localizer["Report.AllDuplicateThoughtNames"]);
        }

        /// <summary>
        /// Asks for thoughts whose attachments match the paths-to-trim filter. The time range is
        /// open (MinValue to MaxValue, no time filter), and the same limit and sort order as the
        /// duplicate-names report apply.
        /// </summary>
        private async Task RunPathsToTrimReportAsync()
        {
            var reportResp = await BrainContext.GetThoughtsByAttachmentsAsync(
                Guid.NewGuid(), AttachmentFilterType.PathsToTrim, "", 0,
                DateTime.MinValue, DateTime.MaxValue, ReportTimeFilterType.None,
                _reportMaxResults, _reportSortOrder, ReportThoughtAccessType.All, "");

            if (!reportResp.IsSuccess())
                return;

            await DisplayFilterReportResultsAsync(reportResp, Localizer["Report.AllPathsToTrim"]);
        }

        /// <summary>
        /// Loads each returned thought one at a time and skips any id that yields no thought. Both
        /// query texts are set to the localized label, which the output shows as the query.
        /// CanLoadMore compares the server total with the thoughts found: a total of 2500 against
        /// 1000 found gives true. The input is then disabled, so the label cannot be edited as a
        /// query.
        /// </summary>
        private async Task DisplayFilterReportResultsAsync(ReportResultResponse reportResp, string queryText)
        {
            var searchResults = new List<SearchResult>();
            foreach (var thoughtId in reportResp.Thoughts)
            {
                var thought = (await BrainContext.GetThoughtAsync(thoughtId)).Thought;
                if (thought != null)
                {
                    searchResults.Add(SearchResult.FromSearchableEntity(thought));
                }
            }

            var args = new DisplaySearchResultsEventArgs
            {
                DisplayQueryText = queryText,
                SearchQueryText = queryText,
                SearchResults = searchResults,
                CanLoadMore = reportResp.Total > searchResults.Count
            };

            _reportOutputControl?.HandleDisplaySearchResults(this, args);
            _reportSearchInput!.SetInputDisabled(true);
        }

        /// <summary>
        /// Exclusive reports do not page. They rerun with ten times the previous limit, so the
        /// output receives the whole longer list again. The multiplication also happens before
        /// ordinary searches call LoadMore on the input, and the next filter activation resets it.
        /// </summary>
        private async Task HandleLoadMoreAsync()
        {
            _reportMaxResults *= 10;

            if (_searchFilterPrefixMenu?.IsDuplicateThoughtNamesFilterActive == true)
            {
                await RunDuplicateThoughtNamesReportAsync();
            }
            else if (_searchFilterPrefixMenu?.IsPathsToTrimFilterActive == true)
            {
                await RunPathsToTrimReportAsync();
            }
            else
            {
                _reportSearchInput?.LoadMore();
            }
        }

        /// <summary>
        /// Only the exclusive reports rerun here; for ordinary searches this method stores the new
        /// order and does nothing else.
        /// </summary>
        private async Task HandleSortOrderChangedAsync(ReportSortOrder sortOrder)
        {
            _reportSortOrder = sortOrder;

            if (_searchFilterPrefixMenu?.IsDuplicateThoughtNamesFilterActive == true)
            {
                await RunDuplicateThoughtNamesReportAsync();
            }
            else if (_searchFilterPrefixMenu?.IsPathsToTrimFilterActive == true)
            {
                await RunPathsToTrimReportAsync();
            }
        }

        /// <summary>
        /// Forgets the loaded report without touching the query text, so the dropdown falls back to
        /// the generic title and the report-specific actions disappear.
        /// </summary>
        private async Task ClearActiveReportAsync()
        {
            _currentSavedReport = null;
            
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Rebuilds the dropdown in a fixed order. When a report is loaded, save/discard come first
        /// (only when edited), then rename, delete and clear. Save-as and add-to-selection follow.
        /// Remove-from-selection appears only when thoughts are selected, and delete-all-forgotten
        /// only when the query is exactly the forgotten filter. Saved report names, sorted by name,
        /// come last. A null list from the server counts as empty.
        /// </summary>
        private async Task GetSavedReportsAsync()
        {
            _savedReportAttachments.Clear();
            _reportActionsList.Clear();

            _legacySavedReportAttachments.Clear();
            _legacySavedReportsList.Clear();

            // Assigned to new lists after the Clear calls above, so clicks resolve against the
            // freshly fetched attachments.
            _savedReportAttachments = (await BrainContext.GetVulcanReportsListAsync())?.
                OrderBy(r => r.Name).ToList() ?? new List<Attachment>();

            if (_currentSavedReport != null)
            {
                if (_isSavedReportEdited)
                {
                    _reportActionsList.Add(Localizer["Report.SaveChanges"]);
                    _reportActionsList.Add(Localizer["Report.DiscardChanges"]);
                    _reportActionsList.Add("-----");
                }

                _reportActionsList.Add(Localizer["Button.Rename"]);
                _reportActionsList.Add(Localizer["Button.Delete"]);
                _reportActionsList.Add(Localizer["Report.ClearSavedReport"]);
                _reportActionsList.Add("-----");
            }

            _reportActionsList.Add(Localizer["Button.SaveAs"]);
            _reportActionsList.Add("-----");
            _reportActionsList.Add(Localizer["Report.AddToSelection"]);
            if (InteractionContext!.GetSelectedThoughts().Count > 0)
            {
                _reportActionsList.Add(Localizer["Report.RemoveFromSelection"]);
            }

            if (IsForgottenFilterOnlyActive)
            {
                _reportActionsList.Add(Localizer["Report.DeleteAllForgottenThoughts"]);
            }

            _reportActionsList.Add("-----");
            _reportActionsList.AddRange(_savedReportAttachments.Select(r => r.Name).ToList());

            // The legacy list is fetched last and sorted the same way; the nested dropdown appears
            // only when it is non-empty.
            _legacySavedReportAttachments = (await BrainContext.GetReportsListAsync())?.
                OrderBy(r => r.Name).ToList() ?? new List<Attachment>();
            _legacySavedReportsList.AddRange(_legacySavedReportAttachments.Select(r => r.Name).ToList());
        }

        /// <summary>
        /// Loads from the legacy list, then queues the menu close. The queued task is not awaited,
        /// so this method returns before the menu closes.
        /// </summary>
        private async Task LoadLegacyReportAsync(string reportName)
        {
            await ReportSelectItemClickedHandlerAsync(reportName, true);
            // Delay closing to allow re-render when collapsing a tag
            _ = Task.Run(() => InvokeAsync(() =>
            {
                _reportActionsMenu?.Close();
            }));
        }

        /// <summary>
        /// Compares the clicked label with each localized action label in turn and returns after
        /// the first match. Anything else is treated as a report name and looked up in the legacy
        /// or current list; with duplicate names, the first match wins. A found report's attachment
        /// is read as JSON into a SavedReport. Its query is rebuilt if empty. The report then
        /// becomes the current one and its query is pushed into the input in the active syntax.
        /// </summary>
        private async Task ReportSelectItemClickedHandlerAsync(string reportName, bool isLegacyReport)
        {
            if (reportName == Localizer["Report.SaveChanges"])
            {
                OverwriteCurrentReportConfirmation();
                return;
            }
            else if (reportName == Localizer["Report.DiscardChanges"])
            {
                // Discard restores the saved query, which is stored in advanced syntax; the input
                // converts it when the panel is in simple mode.
                _reportSearchInput!.UpdateDisplayQueryTextFromString(_currentSavedReport!.Query, IsSimpleReport, out string _);
                StateHasChanged();
                return;
            }
            else if (reportName == Localizer["Button.SaveAs"])
            {
                _saveReportDialog!.Show();
                return;
            }
            else if (reportName == Localizer["Button.Rename"])
            {
                _renameSavedReportDialog!.Show();
                return;
            }
            else if (reportName == Localizer["Button.Delete"])
            {
                DeleteCurrentReportConfirmation();
                return;
            }
            else if (reportName == Localizer["Report.ClearSavedReport"])
            {
                await ClearActiveReportAsync();
                return;
            }
            else if (reportName == Localizer["Report.AddToSelection"])
            {
                // Without results nothing is added; otherwise the source ids of every result are
                // merged into the selection.
                if (_reportSearchInput!.SearchResults == null) return;

                var ids = _reportSearchInput.SearchResults.Select(r => r.SourceId);
                await AddToSelectionAsync(ids);
                return;
            }
            else if (reportName == Localizer["Report.RemoveFromSelection"])
            {
                if (_reportSearchInput!.SearchResults == null) return;

                var ids = _reportSearchInput.SearchResults.Select(r => r.SourceId);
                await RemoveFromSelectionAsync(ids);
                return;
            }
            else if (reportName == Localizer["Report.DeleteAllForgottenThoughts"])
            {
                DeleteAllForgottenThoughtsConfirmation();
                return;
            }

            var reportAttachments = isLegacyReport ? _legacySavedReportAttachments : _savedReportAttachments;

            var reportAttachment = reportAttachments.FirstOrDefault(r => r.Name == reportName);
            if (reportAttachment != null)
            {
                string serializedObject = "";
                try
                {
                    // The stream is disposed when this block ends. A missing or unreadable stream
                    // shows a not-found alert and logs the failure.
                    await using Stream? blobStream = (await CoreBlobStore.ReadAttachmentAsync(BrainContext.Brain.AccessContext, reportAttachment)).Stream;

                    if (blobStream == null || !blobStream.CanRead)
                    {
                        VenusSession.DisplayAlert(Localizer.Format("Report.NotFound", reportName));
                        logger.Error(LogMessage.Create("LoadReport: can not read the json file"));
                        return;
                    }

                    using var sReader = new StreamReader(blobStream);
                    serializedObject = sReader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    // Read failures are only logged; no alert is shown and the current report
                    // stays as it was.
                    logger.Error(LogMessage.Create($"Failed to read saved report attachment. Exception: {ex}"));
                    return;
                }

                // Parse the REPORT from JSON.
                var report = JsonConvert.DeserializeObject<SavedReport>(serializedObject);
                if (report != null)
                {
                    // Reports without a stored query string are turned into one from their
                    // individual fields.
                    if (string.IsNullOrEmpty(report.ReportQuery))
                    {
                        // If the report query is not set, we need to build it from the report.
                        report.ReportQuery = await BuildReportQueryFromReportAsync(report);
                    }

                    // The current report keeps the attachment's Id, the clicked name and the
                    // query, which later becomes the baseline for the edited check.
                    _currentSavedReport = new CurrentSavedReport(reportAttachment.Id, reportName, report.ReportQuery);

                    StateHasChanged();

                    _reportSearchInput!.UpdateDisplayQueryTextFromString(report.ReportQuery, IsSimpleReport, out string _);

                    await _reportSearchInput.FocusSearchBarAsync();                    
                }
            }
        }
        /// <summary>
        /// Stored report queries are always in advanced syntax; simple display text is converted
        /// through the search input first.
        /// </summary>
        private string GetReportQueryFromDisplayQueryText(string displayQueryText)
        {
            if (!IsSimpleReport)
            {
                return displayQueryText;
            }
            else
            {
                return _reportSearchInput!.BuildAdvancedQueryFromSimpleDisplayQuery(displayQueryText);
            }
        }

        /// <summary>
        /// Rebuilds an advanced query from a SavedReport's separate fields. The order is: free
        /// text, kind, access, the first selected type, tags, negated tags, then the time filter.
        /// Each part ends with a space. Types and tags are looked up by id and written by
        /// cleaned-up name, quoted when the name has a space, so a tag named Project X gives
        /// tag:"Project X". Ids that resolve to no thought are left out.
        /// </summary>
        private async Task<string> BuildReportQueryFromReportAsync(SavedReport report)
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(report.SearchFilterTextEntry))
            {
                sb.Append(report.SearchFilterTextEntry + " ");
            }

            // TagsTypes writes no kind filter, just as All writes no access filter below;
            // SaveReportInternalAsync reads a missing filter back as those same defaults.
            switch (report.ReportType)
            {
                case ReportType.Types:
                    sb.Append("kind:Type ");
                    break;
                case ReportType.Tags:
                    sb.Append("kind:Tag ");
                    break;
            }

            switch (report.ReportThoughtAccessType)
            {
                case ReportThoughtAccessType.Public:
                    sb.Append("access:Public ");
                    break;
                case ReportThoughtAccessType.Private:
                    sb.Append("access:Private ");
                    break;
            }

            if (report.SelectedTypes?.Count > 0)
            {
                // Only the first selected type is written, even when the list holds more.
                var typeResponse = await BrainContext.GetThoughtAsync(report.SelectedTypes[0]);
                Thought? typeThought = typeResponse.Thought;
                if (typeThought != null)
                {
                    string typeName = typeThought.CleanedUpName.Contains(' ') ? $"\"{typeThought.CleanedUpName}\"" : typeThought.CleanedUpName;
                    sb.Append($"type:{typeName} ");
                }
            }

            if (report.WithTags != null)
            {
                foreach (var thoughtId in report.WithTags)
                {
                    var tagResponse = await BrainContext.GetThoughtAsync(thoughtId);
                    Thought? tagThought = tagResponse.Thought;
                    if (tagThought != null)
                    {
                        string tagName = tagThought.CleanedUpName.Contains(' ') ? $"\"{tagThought.CleanedUpName}\"" : tagThought.CleanedUpName;
                        sb.Append($"tag:{tagName} ");
                    }
                }
            }

            if (report.WithoutTags != null)
            {
                foreach (var thoughtId in report.WithoutTags)
                {
                    var tagResponse = await BrainContext.GetThoughtAsync(thoughtId);
                    Thought? tagThought = tagResponse.Thought;
                    if (tagThought != null)
                    {
                        string tagName = tagThought.CleanedUpName.Contains(' ') ? $"\"{tagThought.CleanedUpName}\"" : tagThought.CleanedUpName;
                        sb.Append($"-tag:{tagName} ");
                    }
                }
            }

            // Both dates use the current culture's short date pattern and are written as one
            // quoted range after the created or modified prefix.
            if (report.TimeFilterType != ReportTimeFilterType.None)
            {
                string dateFilter = report.TimeFilterType switch
                {
                    ReportTimeFilterType.Modified => "modified:",
                    ReportTimeFilterType.Created => "created:",
                };
                sb.Append(dateFilter);

                string startDateString = report.StartTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                string endDateString = report.EndTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                sb.Append($"\"{startDateString} - {endDateString}\" ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Finds the filter prefix at the start of a regex match and accepts it only when
        /// SearchFilterPrefixDictionary contains it. The prefix and the rest of the match are then
        /// both lowercased. If the prefix found is "access:", the match "access:Public" gives
        /// "access:" and "public". With an unknown prefix, both outputs stay "".
        /// </summary>
        private static void GetFilterMatchPrefixAndValue(Match match, out string prefix, out string value)
        {
            prefix = value = "";
            var filter = match.Value;
            var filterPrefix = SearchConstants.FilterPrefixRegex.Match(filter).Value;
            if (SearchConstants.SearchFilterPrefixDictionary.ContainsKey(filterPrefix))
            {
                prefix = filterPrefix.ToLowerInvariant();
                value = filter.Substring(prefix.Length).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Blank names are ignored. The current text is converted to advanced syntax and saved as a
        /// new attachment. With overwrite, the previous attachment is removed only after the new
        /// one is saved and returned, so a failed save keeps the old report and leaves the current
        /// one unchanged. The report lists are refreshed even when the save returns null, and
        /// exceptions are logged without an alert.
        /// </summary>
        private async Task SaveReportAsync(string reportName, bool overwriteCurrentReport = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(reportName))
                    return;

                // On overwrite the old attachment is removed after the new one is written. The
                // new attachment has a new Id, which _currentSavedReport then takes.
                Guid? previousReportId = null;
                if (overwriteCurrentReport && _currentSavedReport != null)
                {
                    previousReportId = _currentSavedReport.Id;
                }

                string reportContent = GetReportQueryFromDisplayQueryText(_reportSearchInput!.DisplayQueryText);
                var savedAttachment = await SaveReportInternalAsync(reportName, reportContent);

                if (savedAttachment != null)
                {
                    if (previousReportId != null)
                    {
                        await BrainContext.RemoveAttachmentAsync(previousReportId.Value, true);
                    }
                    _currentSavedReport = new CurrentSavedReport(savedAttachment.Id, savedAttachment.Name, reportContent);
                }

                await UpdateAsync();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to save report. Exception: {ex}"));
            }
        }

        /// <summary>
        /// Parses an advanced query into the fields of a new SavedReport and saves it. An empty
        /// query saves a report with only its name. Otherwise kind and access come from their first
        /// matching filter, and type and tag values are kept only when they parse as Guids. The
        /// time range comes from the created or modified filter, and the free text is what remains
        /// once known filters are removed. The full query is stored as well, so loading can use it
        /// directly.
        /// </summary>
        public async Task<Attachment?> SaveReportInternalAsync(string reportName, string reportQuery)
        {
            // Create the report
            var report = new SavedReport(reportName);

            if (string.IsNullOrEmpty(reportQuery))
            {
                return await BrainContext.SaveReportInternalAsync(report, true);
            }

            var reportQueryFilterMatches = SearchConstants.FilterRegex.Matches(reportQuery);

            var reportType = ReportType.TagsTypes;

            // The lowercased value decides the type: "type" gives Types, "tag" gives Tags, and
            // anything else, like no kind filter at all, gives TagsTypes.
            var reportTypeMatch = reportQueryFilterMatches.FirstOrDefault(m => m.Value.StartsWith("kind:"));
            if (reportTypeMatch != null)
            {
                GetFilterMatchPrefixAndValue(reportTypeMatch, out _, out string value);
                switch (value)
                {
                    case "type":
                        reportType = ReportType.Types;
                        break;
                    case "tag":
                        reportType = ReportType.Tags;
                        break;
                    default:
                        reportType = ReportType.TagsTypes;
                        break;
                }
            }

            var reportThoughtAccessType = ReportThoughtAccessType.All;
            // Same pattern for access: "public" or "private" select those types, anything else
            // means All.
            var reportAccessMatch = reportQueryFilterMatches.FirstOrDefault(m => m.Value.StartsWith("access:"));
            if (reportAccessMatch != null)
            {
                GetFilterMatchPrefixAndValue(reportAccessMatch, out _, out string value);
                switch (value)
                {
                    case "public":
                        reportThoughtAccessType = ReportThoughtAccessType.Public;
                        break;
                    case "private":
                        reportThoughtAccessType = ReportThoughtAccessType.Private;
                        break;
                    default:
                        reportThoughtAccessType = ReportThoughtAccessType.All;
                        break;
                }
            }

            var selectedTypes = new List<Guid>();
            var withTags = new List<Guid>();
            var withoutTags = new List<Guid>();
            foreach (System.Text.RegularExpressions.Match match in reportQueryFilterMatches)
            {
                if (match.Value.StartsWith("type:"))
                {
                    GetFilterMatchPrefixAndValue(match, out _, out string value);
                    if (Guid.TryParse(value, out var typeId))
                    {
                        selectedTypes.Add(typeId);
                    }
                }
                else if (match.Value.StartsWith("tag:"))
                {
                    GetFilterMatchPrefixAndValue(match, out _, out string value);
                    // The text before the match, trimmed, decides negation: in "foo -tag:x", the
                    // text before "tag:x" is "foo -", which ends with " -", so the tag goes to
                    // withoutTags. An ending of " NOT" does the same.
                    var subReportQuery = reportQuery.Remove(match.Index).Trim();                    
                    if (subReportQuery.EndsWith(" -") || subReportQuery.EndsWith(" NOT"))
                    { 
                        if (Guid.TryParse(value, out var tagId))
                        {
                            withoutTags.Add(tagId);
                        }
                    }
                    else if (Guid.TryParse(value, out var tagId))
                    {
                        withTags.Add(tagId);
                    }
                }
            }

            var startTime = DateTime.MinValue;
            var endTime = DateTime.MaxValue;
            var timeFilterType = ReportTimeFilterType.None;
            // A created filter is preferred over a modified one; only one time filter is stored.
            var timeMatch = reportQueryFilterMatches.FirstOrDefault(m => m.Value.StartsWith("created:")) ??
                                reportQueryFilterMatches.FirstOrDefault(m => m.Value.StartsWith("modified:"));
            if (timeMatch != null)
            {   
                GetFilterMatchPrefixAndValue(timeMatch, out string prefix, out string value);

                var filterType = SearchFilterPrefixMenu.GetFilterEnumFromString(prefix);
                timeFilterType = filterType switch
                {
                    SearchFilterPrefix.Created => ReportTimeFilterType.Created,
                    SearchFilterPrefix.Modified => ReportTimeFilterType.Modified,
                    _ => ReportTimeFilterType.None,
                };

                // The first date match is the start and the next one the end. If there is no
                // second match, NextMatch returns an unsuccessful match with an empty value,
                // TryParse fails and the end stays MaxValue. A date that fails to parse in the
                // current culture keeps its default.
                var dateMatches = SearchConstants.DateRegex.Matches(value);
                if (dateMatches.Count > 0)
                {
                    var startTimeMatch = dateMatches[0];
                    var endTimeMatch = startTimeMatch.NextMatch();
                    if (DateTime.TryParse(startTimeMatch.Value, out DateTime parsedStartTime))
                    {
                        startTime = parsedStartTime;
                    }
                    if (DateTime.TryParse(endTimeMatch.Value, out DateTime parsedEndTime))
                    {
                        endTime = parsedEndTime;
                    }
                }
            }

            var searchTextEntry = reportQuery;
            // Walks the matches from last to first, so removing one never shifts the index of a
            // match still to be removed. Only matches that start with a known prefix are cut out;
            // everything else stays in the free text.
            for (int i = reportQueryFilterMatches.Count - 1; i >= 0; i--)
            {
                var match = reportQueryFilterMatches[i];
                var prefix = SearchConstants.SearchFilterPrefixDictionary.Keys.FirstOrDefault(f => match.Value.StartsWith(f));
                if (prefix != null)
                {
                    searchTextEntry = searchTextEntry.Remove(match.Index)+
                        searchTextEntry.Substring(match.Index + match.Length);
                }
            }

            // Set the report properties
            report.ReportType = reportType;
            // The stored sort order is fixed here and does not follow _reportSortOrder.
            report.ReportSortOrder = ReportSortOrder.CreationTimeOldestFirst;
            report.ReportThoughtAccessType = reportThoughtAccessType;
            report.SelectedTypes = selectedTypes;
            report.WithTags = withTags;
            report.WithoutTags = withoutTags;
            report.StartTime = startTime;
            report.EndTime = endTime;
            report.TimeFilterType = timeFilterType; 
            report.AttachmentFilter = AttachmentFilterType.None;
            report.AttachmentsQueryTextEntry = "";
            report.AttachmentsSizeTextEntry = "";
            report.SearchFilterTextEntry = searchTextEntry;
            report.ReportQuery = reportQuery;

            return await BrainContext.SaveReportInternalAsync(report, true);
        }

        /// <summary>
        /// Renames the attachment, updates the cached name so the label and dialogs follow, then
        /// refreshes the lists.
        /// </summary>
        private async Task RenameCurrentSavedReportAsync(string reportName)
        {
            await BrainContext.SetAttachmentNameAsync(reportName, _currentSavedReport!.Id);
            _currentSavedReport.Name = reportName;
            await UpdateAsync();
        }

        /// <summary>
        /// The Save button overwrites the current report under its own name through
        /// SaveReportAsync; Cancel has a null action.
        /// </summary>
        private void OverwriteCurrentReportConfirmation()
        {
            VenusSession.DisplayAlert(Localizer.Format("Report.OverwriteReportConfirmation", _currentSavedReport!.Name),
                null, new string[] { Localizer["Button.Save"], Localizer["Button.Cancel"] },
                new Func<Task>[] { async () => await SaveReportAsync(_currentSavedReport.Name, true), null! });
        }

        /// <summary>
        /// The Delete button runs DeleteCurrentReportAsync; Cancel has a null action.
        /// </summary>
        private void DeleteCurrentReportConfirmation()
        {
            VenusSession.DisplayAlert(Localizer.Format("Report.DeleteReportConfirmation", _currentSavedReport!.Name),
                null, new string[] { Localizer["Button.Delete"], Localizer["Button.Cancel"] },
                new Func<Task>[] { DeleteCurrentReportAsync, null! });
        }

        /// <summary>
        /// Removes the attachment, forgets the current report and reloads the lists so its name
        /// leaves the dropdown.
        /// </summary>
        private async Task DeleteCurrentReportAsync()
        {
            if (_currentSavedReport == null) return;

            await BrainContext.RemoveAttachmentAsync(_currentSavedReport.Id, true);

            _currentSavedReport = null;
            await UpdateAsync();
        }

        /// <summary>
        /// The confirmation shows how many results the input holds; with none, no dialog appears.
        /// </summary>
        private void DeleteAllForgottenThoughtsConfirmation()
        {
            int count = _reportSearchInput?.SearchResults?.Count ?? 0;
            if (count == 0) return;

            VenusSession.DisplayAlert(
                Localizer.Format("Report.DeleteAllForgottenThoughtsConfirmation", count),
                null,
                new string[] { Localizer["Button.Delete"], Localizer["Button.Cancel"] },
                new Func<Task>[] { DeleteAllForgottenThoughtsAsync, null! });
        }

        /// <summary>
        /// Only results whose entity type is Thought are deleted. The count shown in the
        /// confirmation covers all results, so it can be larger than the number deleted.
        /// </summary>
        private async Task DeleteAllForgottenThoughtsAsync()
        {
            if (_reportSearchInput?.SearchResults == null || _reportSearchInput.SearchResults.Count == 0) return;

            var thoughtIds = _reportSearchInput.SearchResults
                .Where(r => r.EntityType == EntityType.Thought)
                .Select(r => r.SourceId)
                .ToList();

            if (thoughtIds.Count > 0)
            {
                await BrainContext.DeleteThoughtsAsync(thoughtIds);
            }
        }

        /// <summary>
        /// Keeps the current selection order and appends ids not already in it, then replaces the
        /// selection with the combined list.
        /// </summary>
        private async Task AddToSelectionAsync(IEnumerable<Guid> thoughtIds)
        {
            var existingIds = InteractionContext!.GetSelectedThoughts().Select(t => t.Id).ToList();
            var existingSet = new HashSet<Guid>(existingIds);

            foreach (var id in thoughtIds)
            {
                if (!existingSet.Contains(id))
                {
                    existingIds.Add(id);
                }
            }

            await InteractionContext.SetSelectedThoughtIdsAsync(existingIds);
        }

        /// <summary>
        /// Drops each given id that is in the current selection and keeps the rest in their
        /// existing order before replacing the selection.
        /// </summary>
        private async Task RemoveFromSelectionAsync(IEnumerable<Guid> thoughtIds)
        {
            var existingIds = InteractionContext!.GetSelectedThoughts().Select(t => t.Id).ToList();
            var existingSet = new HashSet<Guid>(existingIds);

            foreach (var id in thoughtIds)
            {
                if (existingSet.Contains(id))
                {
                    existingIds.Remove(id);
                }
            }

            await InteractionContext.SetSelectedThoughtIdsAsync(existingIds);
        }

        /// <summary>
        /// Removes the handler added in InitializeAsync so the context no longer calls into this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (InteractionContext != null)
            {
                InteractionContext.ReportExclusiveFilterRequested -= OnReportExclusiveFilterRequested;
            }
        }

        /// <summary>
        /// Snapshot of the loaded report. Id and Query stay fixed. Name changes on rename. Query is
        /// the baseline for IsSavedReportEdited and the text that discarding changes restores.
        /// </summary>
        protected class CurrentSavedReport
        {
            public Guid Id { get; }
            public string Name { get; set; }
            public string Query { get; }

            public CurrentSavedReport(Guid id, string name, string query)
            {
                Id = id;
                Name = name;
                Query = query;
            }
        }
    }
}
