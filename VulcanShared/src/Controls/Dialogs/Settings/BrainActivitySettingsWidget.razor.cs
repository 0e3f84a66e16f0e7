/*
 * Shows brain admins a log of thought activations and a ranking of the most activated thoughts,
 * and lets them pick activations from the log and save them as a brain tour attached to a new
 * thought. InitializeAsync gets the brain context, checks admin access and runs the first query.
 * After that, each change to the user or timespan filter re-runs QueryAsync. QueryAsync fills the
 * activation list, derives the popularity list from it and fetches thought objects for display
 * names. Row clicks build up a selection set, and ExportTour checks that selection, then opens a
 * name dialog whose submit writes a tour file and attaches it to a new thought.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client.Attachments.BrainTour;
using WelreLio.Client;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Model;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs.Settings
{
	/// <summary>
	/// Widget for viewing and analyzing brain activity logs with filtering and export capabilities.
	/// </summary>
	public class BrainActivitySettingsWidget : VenusComponentBase, IDisposable
	{
		// Services
		[Inject] private NavigationManager NavigationManager { get; set; } = null!;
		[Inject] private ShortUseBrainContextCache ShortUseBrainContextCache { get; set; } = null!;
		[Inject] private IClientLogic ClientLogic { get; set; } = null!;
		[Inject] private PageContainerLocator PageContainerLocator { get; set; } = null!;
		[Inject] private CoreFilePathResolver CoreFilePathResolver { get; set; } = null!;
		[Inject] private IActivityLogger ActivityLogger { get; set; } = null!;
		[Inject] private VenusSession VenusSession { get; set; } = null!;
		[Inject] private BrainProvider BrainProvider { get; set; } = null!;
		[Inject] private ILocalizer Localizer { get; set; } = null!;
		[Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

		// Constants
		private const int MAX_DISPLAY = 1000;
		/// <summary>
		/// Matched by position to the labels in _timespanOptions, so the two must stay in the same
		/// order and have the same length; for example, the third label (index 2) selects 12 hours.
		/// </summary>
		private static readonly TimeSpan[] s_timespanValues = {
			TimeSpan.FromHours(1),
			TimeSpan.FromHours(4),
			TimeSpan.FromHours(12),
			TimeSpan.FromHours(24),
			TimeSpan.FromDays(2),
			TimeSpan.FromDays(7),
		};

		// Cascaded parameters
		[CascadingParameter] public IInteractionContext? InteractionContext { get; set; } = null!;
		[CascadingParameter] public ExtendedBrainInfo? EffectiveBrainInfo { get; set; } = null!;

		// Parameters
		[Parameter] public Func<Task>? OnRefreshPage { get; set; } = null!;

		// UI Controls
		private SimpleTextInputDialog? _customUserDialog;
		private SimpleTextInputDialog? _tourNameDialog;

		// Options
		private List<string> _userOptions = new();
		private List<string> _timespanOptions = new();

		// Data
		private BrainContext? _brainContext;
		/// <summary>
		/// Set only when the context came from ShortUseBrainContextCache, so that Dispose releases
		/// only a context this widget acquired itself.
		/// </summary>
		private bool _isShortUseBrainContext;
		/// <summary>
		/// While false, QueryAsync never runs and only the access-denied text is rendered.
		/// </summary>
		private bool _hasAdminAccess;
		/// <summary>
		/// Activations left after repeat filtering, in the order kept by QueryAsync; table rows,
		/// range selection and tour item order all follow this order.
		/// </summary>
		private List<Activity> _activities = new();
		/// <summary>
		/// Thoughts fetched for the activation rows; GetThoughtName searches it linearly by id, and
		/// an id that is not found is shown as deleted.
		/// </summary>
		private List<Thought> _activityThoughts = new();
		/// <summary>
		/// Activity ids (not thought ids) of the rows ticked for export; cleared by every query
		/// because the ids belong to the previous result.
		/// </summary>
		private HashSet<Guid> _selectedActivities = new();
		/// <summary>
		/// Pairs of thought id and activation count, sorted by count in descending order.
		/// </summary>
		private List<Tuple<Guid, int>> _thoughtPopularity = new();
		private List<Thought> _popularityThoughts = new();

		// State
		private string _selectedUser = null!;
		/// <summary>
		/// Id parsed from the custom user dialog; used as the person filter only while the Custom
		/// label is selected.
		/// </summary>
		private Guid? _customUser;
		private int _activityCount = 0;
		/// <summary>
		/// Holds a localized label, not a TimeSpan; QueryAsync turns it into a duration by its
		/// index in _timespanOptions.
		/// </summary>
		private string _selectedTimespan = null!;
		/// <summary>
		/// Anchor for shift and ctrl range clicks; only plain clicks move it, so several range
		/// clicks in a row all extend from the same row.
		/// </summary>
		private Guid _lastActivityClicked = Guid.Empty;

		/// <summary>
		/// Gets welrelio context, either from InteractionContext or created for short use.
		/// </summary>
		private BrainContext? BrainContext => _brainContext;

		/// <summary>
		/// Shows a spinner until InitializeAsync has a brain context, then either the access-denied
		/// text or the filters, the two tables and the export help. Both dialogs are rendered in
		/// either case.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (BrainContext == null)
			{
				builder.OpenComponent<Spinner>(0);
				builder.CloseComponent();
				return;
			}

			if (!_hasAdminAccess)
			{
				builder.OpenElement(1, "div");
				builder.AddAttribute(2, "class", "mt-2");
				builder.AddContent(3, Localizer["BrainActivitySettingsWidget.AccessDenied"]);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(4, "div");
				builder.AddAttribute(5, "class", "flex flex-col gap-4 pb-4");

				// Filters
				builder.OpenElement(6, "div");
				builder.AddAttribute(7, "class", "bg-vapp-surface-2 border border-vapp-border");
				builder.OpenElement(8, "div");
				builder.AddAttribute(9, "class", "flex flex-row place-items-center gap-4 m-2");
				builder.OpenComponent<BasicSelectControl>(10);
				builder.AddComponentParameter(11, "Options", _userOptions);
				builder.AddComponentParameter(12, "InitialValue", _selectedUser);
				builder.AddComponentParameter(13, "OnChange", EventCallback.Factory.Create<string>(this, UserChanged));
				builder.CloseComponent();
				builder.OpenComponent<BasicSelectControl>(14);
				builder.AddComponentParameter(15, "Options", _timespanOptions);
				builder.AddComponentParameter(16, "InitialValue", _selectedTimespan);
				builder.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<string>(this, TimespanChanged));
				builder.CloseComponent();
				builder.CloseElement();
				builder.CloseElement();

				// Thought activations
				builder.OpenElement(18, "div");
				builder.AddAttribute(19, "class", "text-base font-bold");
				builder.AddContent(20, Localizer["BrainActivitySettingsWidget.ThoughtActivations"]);
				builder.CloseElement();
				builder.OpenElement(21, "div");
				builder.AddAttribute(22, "class", "text-sm");
				// Shows how many rows are rendered out of the total; for example, 2500 activations
				// give 1000 of 2500 because the loop below stops at MAX_DISPLAY.
				builder.AddContent(23, Localizer.Format("BrainActivitySettingsWidget.ShowingThoughtActivations",
					(object)Math.Min(MAX_DISPLAY, _activities.Count), _activities.Count));
				builder.CloseElement();

				builder.OpenElement(24, "div");
				builder.AddAttribute(25, "class", "max-h-[40vh] overflow-y-auto border border-vapp-border");
				builder.OpenElement(26, "table");
				BuildTableHeader(builder,
					"BrainActivitySettingsWidget.Thought",
					"BrainActivitySettingsWidget.Time",
					"BrainActivitySettingsWidget.User",
					"BrainActivitySettingsWidget.Export");
				builder.OpenElement(27, "tbody");
				int shownActivities = 0;
				foreach (var activity in _activities)
				{
					if (shownActivities >= MAX_DISPLAY)
						break;
					shownActivities++;

					// ObjectId is read as the thought id of each activation, and GetThoughtName
					// returns a null url when the thought could not be fetched.
					var name = GetThoughtName(_activityThoughts, activity.ObjectId!.Value, out var url);

					string user;
					// Rows from the brain's own access-context user read Me, Guid.Empty reads
					// Anonymous, and any other id is shown as its GUID text; a null UserId falls
					// to the last branch, where a nullable's ToString gives an empty string.
					if (activity.UserId == BrainContext.Brain.AccessContext.UserId)
						user = "Me";
					else if (activity.UserId == Guid.Empty)
						user = "Anonymous";
					else
						user = activity.UserId.ToString()!;

					// Copied into a local so that each row's click lambda captures its own id
					// rather than a shared loop variable.
					var activityId = activity.Id;
					var isSelected = _selectedActivities.Contains(activityId);

					builder.OpenElement(28, "tr");
					builder.AddAttribute(29, "class", "select-none border-b border-vapp-border-light " + (isSelected ? "bg-vapp-accent-primary/20" : ""));
					BuildThoughtCell(builder, name, url);
					builder.OpenElement(30, "td");
					builder.AddAttribute(31, "class", "px-2");
					builder.AddContent(32, VenusSession.GetLocalDateTime(activity.DateTime));
					builder.CloseElement();
					builder.OpenElement(33, "td");
					builder.AddAttribute(34, "class", "px-2");
					builder.AddContent(35, user);
					builder.CloseElement();
					builder.OpenElement(36, "td");
					builder.AddAttribute(37, "class", "px-2");
					builder.OpenElement(38, "div");
					builder.AddAttribute(39, "class", "text-center cursor-pointer border border-transparent hover:border-vapp-border rounded " + (isSelected ? "text-vapp-text-primary" : "text-vapp-text-muted"));
					// The handler receives the mouse event so that SelectActivity can tell plain
					// clicks from shift and ctrl clicks.
					builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => SelectActivity(e, activityId)));
					builder.AddMarkupContent(41, "<i class=\"fa fa-check\"></i>");
					builder.CloseElement();
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();

				// Tour export help
				builder.OpenElement(42, "div");
				builder.AddAttribute(43, "class", "custom-prose text-vapp-text-primary");
				builder.OpenElement(44, "div");
				builder.AddContent(45, Localizer["BrainActivitySettingsWidget.ExportBrainTour"]);
				builder.AddContent(46, ":");
				builder.CloseElement();
				builder.OpenElement(47, "ul");
				builder.OpenElement(48, "li");
				builder.AddContent(49, Localizer["BrainActivitySettingsWidget.SelectExportThoughts"]);
				builder.AddContent(50, ":");
				builder.CloseElement();
				builder.OpenElement(51, "ul");
				builder.OpenElement(52, "li");
				builder.AddContent(53, Localizer["BrainActivitySettingsWidget.ClickToToggleSelection"]);
				builder.CloseElement();
				builder.OpenElement(54, "li");
				builder.AddContent(55, Localizer["BrainActivitySettingsWidget.ShiftClickToSelectBetween"]);
				builder.CloseElement();
				builder.OpenElement(56, "li");
				builder.AddContent(57, Localizer["BrainActivitySettingsWidget.CtrlClickToDeselectBetween"]);
				builder.CloseElement();
				builder.CloseElement();
				builder.OpenElement(58, "li");
				builder.AddContent(59, Localizer["BrainActivitySettingsWidget.ClickToExport"]);
				builder.AddContent(60, ": ");
				builder.OpenElement(61, "span");
				builder.AddAttribute(62, "class", "text-link");
				builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportTour));
				builder.AddContent(64, Localizer["BrainActivitySettingsWidget.ExportTour"]);
				builder.AddContent(65, "...");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();

				// Thought popularity
				builder.OpenElement(66, "div");
				builder.AddAttribute(67, "class", "text-base font-bold");
				builder.AddContent(68, Localizer["BrainActivitySettingsWidget.ThoughtsActivationCountOrder"]);
				builder.CloseElement();
				builder.OpenElement(69, "div");
				builder.AddAttribute(70, "class", "text-sm");
				builder.AddContent(71, Localizer.Format("BrainActivitySettingsWidget.ShowingDistinctThoughts",
					(object)Math.Min(MAX_DISPLAY, _thoughtPopularity.Count), _thoughtPopularity.Count));
				builder.CloseElement();

				builder.OpenElement(72, "div");
				builder.AddAttribute(73, "class", "max-h-[40vh] overflow-y-auto border border-vapp-border");
				builder.OpenElement(74, "table");
				BuildTableHeader(builder,
					"BrainActivitySettingsWidget.Thought",
					"BrainActivitySettingsWidget.Count");
				builder.OpenElement(75, "tbody");
				int shownThoughts = 0;
				// Rows follow the count-descending order from GenerateSortedTuples and are capped
				// at MAX_DISPLAY like the activation table.
				foreach (var popInfo in _thoughtPopularity)
				{
					if (shownThoughts >= MAX_DISPLAY)
						break;

					var name = GetThoughtName(_popularityThoughts, popInfo.Item1, out var url);
					shownThoughts++;

					builder.OpenElement(76, "tr");
					builder.AddAttribute(77, "class", "border-b border-vapp-border-light");
					BuildThoughtCell(builder, name, url);
					builder.OpenElement(78, "td");
					builder.AddAttribute(79, "class", "px-2");
					// N0 formats the count with group separators and no decimals, following the
					// current culture.
					builder.AddContent(80, popInfo.Item2.ToString("N0"));
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();

				builder.CloseElement();
			}

			// Dialogs
			builder.OpenComponent<SimpleTextInputDialog>(81);
			builder.AddComponentParameter(82, "Title", Localizer["BrainActivitySettingsWidget.CustomUser"]);
			builder.AddComponentParameter(83, "Description", Localizer["BrainActivitySettingsWidget.EnterUserId"]);
			builder.AddComponentParameter(84, "Placeholder", "00000000-0000-0000-0000-000000000000");
			builder.AddComponentParameter(85, "OnSubmitAsync", new Func<string, Task>(SetCustomUserAsync));
			builder.AddComponentReferenceCapture(86, value => _customUserDialog = (SimpleTextInputDialog)value);
			builder.CloseComponent();

			builder.OpenComponent<SimpleTextInputDialog>(87);
			builder.AddComponentParameter(88, "Title", Localizer["BrainActivitySettingsWidget.ExportBrainTour", 1]);
			builder.AddComponentParameter(89, "Description", Localizer["BrainActivitySettingsWidget.EnterTourName"]);
			builder.AddComponentParameter(90, "Placeholder", Localizer["BrainActivitySettingsWidget.TourNamePlaceholder"]);
			builder.AddComponentParameter(91, "OnSubmitAsync", new Func<string, Task>(SetTourNameAsync));
			builder.AddComponentReferenceCapture(92, value => _tourNameDialog = (SimpleTextInputDialog)value);
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders a table header row with the localized column titles.
		/// </summary>
		private void BuildTableHeader(RenderTreeBuilder builder, params string[] columnKeys)
		{
			builder.OpenElement(0, "thead");
			builder.OpenElement(1, "tr");
			builder.AddAttribute(2, "class", "border-b border-vapp-border");
			foreach (var key in columnKeys)
			{
				// The same sequence numbers repeat for every column; this is allowed because they
				// all come from the same source position inside the loop.
				builder.OpenElement(3, "th");
				builder.AddAttribute(4, "class", "px-2");
				builder.AddContent(5, Localizer[key]);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Renders a table cell with the thought name, linked to the thought when it still exists.
		/// </summary>
		private void BuildThoughtCell(RenderTreeBuilder builder, string name, string? url)
		{
			builder.OpenElement(0, "td");
			builder.AddAttribute(1, "class", "px-2");
			// Only thoughts that were found get a clickable link; deleted ones are shown as plain
			// text.
			if (url != null)
			{
				builder.OpenElement(2, "span");
				builder.AddAttribute(3, "class", "text-link cursor-pointer");
				builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToThought(url)));
				builder.AddContent(5, name);
				builder.CloseElement();
			}
			else
			{
				builder.AddContent(6, name);
			}
			builder.CloseElement();
		}

		/// <summary>
		/// Gets the display name and URL of a thought, or a shortened id when the thought was deleted.
		/// </summary>
		private string GetThoughtName(List<Thought> thoughts, Guid thoughtId, out string? url)
		{
			// A linear search that takes the first match, so duplicate entries in the list do not
			// change the result.
			var thought = thoughts.FirstOrDefault(t => t.Id == thoughtId);
			if (thought != null)
			{
				// The link is built from the brain id and the thought id, and NavigateToThought
				// passes it to the NavigationManager.
				url = $"/brain/{BrainContext!.BrainId}/{thoughtId}";
				return thought.CleanedUpName;
			}

			url = null;
			// Keeps the first eight characters of the GUID's default text form, which is its first
			// group of hex digits, and adds a deleted marker.
			return thoughtId.ToString().Remove(8) + "... (deleted)";
		}

		/// <summary>
		/// Fills the filter labels and defaults (Everyone, the first timespan), then picks the
		/// brain context. Without an InteractionContext, EffectiveBrainInfo is required and a
		/// short-use context is fetched for it, and both a missing parameter and a failed fetch
		/// throw. The admin check runs before any query.
		/// </summary>
		protected override async Task InitializeAsync()
		{
			_userOptions = new List<string>
			{
				Localizer["BrainActivitySettingsWidget.Everyone"],
				Localizer["BrainActivitySettingsWidget.Me"],
				Localizer["BrainActivitySettingsWidget.Custom"],
			};
			// Filter choices are later compared by their localized text, so these labels must come
			// from the same localizer keys that UserChanged and QueryAsync use.
			_selectedUser = _userOptions[0];

			_timespanOptions = new List<string>
			{
				Localizer["BrainActivitySettingsWidget.1Hour"],
				Localizer["BrainActivitySettingsWidget.4Hours"],
				Localizer["BrainActivitySettingsWidget.12Hours"],
				Localizer["BrainActivitySettingsWidget.24Hours"],
				Localizer["BrainActivitySettingsWidget.2Days"],
				Localizer["BrainActivitySettingsWidget.7Days"],
			};
			_selectedTimespan = _timespanOptions[0];

			if (InteractionContext != null)
			{
				_brainContext = InteractionContext.BrainContext;
			}
			else
			{
				if (EffectiveBrainInfo == null)
				{
					throw new ArgumentNullException(nameof(EffectiveBrainInfo),
						"EffectiveBrainInfo must be provided when InteractionContext is not set.");
				}

				_brainContext = await ShortUseBrainContextCache.TryGetBrainContextAsync(EffectiveBrainInfo.Id, ClientInfo.UserId);
				if (_brainContext == null)
				{
					throw new InvalidOperationException("BrainContext could not be retrieved.");
				}
				// Marks the context as acquired here, so Dispose returns it to the cache.
				_isShortUseBrainContext = true;
			}

			_hasAdminAccess = await GetHasAdminAccessAsync();
			if (_hasAdminAccess)
			{
				await QueryAsync();
			}
		}

		private void TimespanChanged(string newSelection)
		{
			_selectedTimespan = newSelection;
			// The handler is synchronous, so the query runs without being awaited and any
			// exception is only logged.
			QueryAsync().EnableExceptionLogging();
		}

		private void UserChanged(string newSelection)
		{
			_selectedUser = newSelection;

			// Choosing Custom clears any earlier custom id and opens the id dialog;
			// SetCustomUserAsync stores the entered id and queries again.
			if (_selectedUser == Localizer["BrainActivitySettingsWidget.Custom"])
			{
				_customUser = null;
				_customUserDialog!.Show();
			}
			QueryAsync().EnableExceptionLogging();
		}

		/// <summary>
		/// Queries and displays activity logs, thought popularity, and updates the UI.
		/// </summary>
		private async Task QueryAsync()
		{
			// Works out the filter window and clears the old results, then re-renders so that
			// stale rows vanish while loading. It then loads the activations, drops repeats,
			// counts activations per thought and fetches thought names before rendering again.
			var now = DateTime.UtcNow;
			int index = _timespanOptions.IndexOf(_selectedTimespan);
			// A label not found in the options gives index -1, which falls back to the first
			// timespan of one hour.
			if (index < 0 || index >= s_timespanValues.Length)
			{
				index = 0; // Fallback to default
			}
			var timeSpan = s_timespanValues[index];
			_activities.Clear();
			_thoughtPopularity.Clear();
			_selectedActivities.Clear();

			await InvokeAsync(StateHasChanged);

			// Query thought activation activities.
			Guid? personId = null;
			// Everyone leaves personId null; Me uses the signed-in client's id; Custom uses
			// _customUser, which may still be null.
			if (_selectedUser == Localizer["BrainActivitySettingsWidget.Me"])
				personId = ClientInfo.UserId;
			if (_selectedUser == Localizer["BrainActivitySettingsWidget.Custom"])
				personId = _customUser;

			var activities = await ActivityLogger.GetActivitiesAsync(ActivityType.ThoughtActivated, now - timeSpan, now, BrainContext!.BrainId, personId);
			// The list is reversed in place, so the repeat filter below and the whole table run in
			// the opposite order to what the logger returned.
			activities.Reverse();
			Activity? prevActivity = null;
			foreach (var activity in activities)
			{
				// prevActivity moves only when an activation is kept, so each candidate is
				// compared with the last kept one; for example, a kept activation at 400 s and a
				// next one by the same user on the same thought at 220 s give a difference of 180
				// s, and the second is skipped.
				if (prevActivity != null)
				{
					// No way to get the previous state, so just compare with the previous activity. Ignore if the user is the same, and the thought is the same,
					// and the activities are within 5 minutes of each other.
					if (prevActivity.UserId == activity.UserId && prevActivity.ObjectId == activity.ObjectId &&
						(prevActivity.DateTime - activity.DateTime).TotalSeconds < 300)
					{
						continue;
					}
				}

				_activities.Add(activity);
				prevActivity = activity;
			}

			// Calculate popularity of thoughts.
			_thoughtPopularity = GenerateSortedTuples(_activities.Select(a => a.ObjectId!.Value).ToList());

			// Update thought names.
			await UpdatePropertiesAsync();

			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// Merges duplicate Guids with counts and sorts by count in descending order.
		/// </summary>
		private static List<Tuple<Guid, int>> GenerateSortedTuples(List<Guid> guidList)
		{
			// Groups equal ids and counts each group, then sorts by count, highest first. For
			// example, A, B, A, C, A, B gives (A,3), (B,2), (C,1); because LINQ grouping and
			// ordering are stable, ties keep the order of first appearance.
			return guidList.GroupBy(x => x).Select(group => new Tuple<Guid, int>(group.Key, group.Count()))
				.OrderByDescending(tuple => tuple.Item2)
				.ToList();
		}

		/// <summary>
		/// Checks if the current user has administrative access to welrelio.
		/// </summary>
		private async Task<bool> GetHasAdminAccessAsync()
		{
			// Without an account, access is denied without asking the server; otherwise only the
			// Admin access type counts, and any other type is denied.
			if (ClientInfo.Account == null)
				return false;

			var access = await ClientLogic.GetAccessContextAsync(ClientInfo.UserId, BrainContext!.BrainId, false);
			return access.AccessType == AccessType.Admin;
		}

		/// <summary>
		/// Updates thought objects with current data from welrelio.
		/// </summary>
		private async Task UpdatePropertiesAsync()
		{
			// Fetches each thought one request at a time, once per activation and once per
			// popularity entry, so a thought that appears often is requested more than once.
			// Failed or empty responses are skipped, and GetThoughtName then shows that row as
			// deleted.
			foreach (var activity in _activities)
			{
				var response = await BrainContext!.GetThoughtAsync(activity.ObjectId!.Value, false);
				if (response.IsSuccess() && response.Thought != null)
				{
					_activityThoughts.Add(response.Thought);
				}
			}

			foreach (var popInfo in _thoughtPopularity)
			{
				var response = await BrainContext!.GetThoughtAsync(popInfo.Item1, false);
				if (response.IsSuccess() && response.Thought != null)
				{
					_popularityThoughts.Add(response.Thought);
				}
			}
		}

		/// <summary>
		/// Sets the custom user ID for filtering activities.
		/// </summary>
		private async Task SetCustomUserAsync(string id)
		{
			// Text that does not parse as a GUID shows an alert and sets the selection back to the
			// Everyone label without running a new query.
			if (Guid.TryParse(id, out Guid outId))
			{
				_customUser = outId;
				QueryAsync();
			}
			else
			{
				VenusSession.DisplayAlert(Localizer["BrainActivitySettingsWidget.InvalidUserId"]);
				_selectedUser = Localizer["BrainActivitySettingsWidget.Everyone"];
			}
		}

		/// <summary>
		/// Handles activity selection with support for shift+click and ctrl+click range selection.
		/// </summary>
		/// <param name="mouseEventArgs">Mouse event arguments indicating selection behavior.</param>
		/// <param name="activityId">ID of the activity to select/deselect.</param>
		private void SelectActivity(MouseEventArgs mouseEventArgs, Guid activityId)
		{
			// Shift or ctrl only selects a range once a plain click has set the anchor; otherwise
			// every click toggles a single row. If both keys are held, shift wins and the range is
			// added.
			if ((mouseEventArgs.ShiftKey || mouseEventArgs.CtrlKey) && _lastActivityClicked != Guid.Empty)
			{
				// Add or subtract range
				Guid startId = Guid.Empty;
				Guid endId = Guid.Empty;

				// Find start and end activities for range selection
				foreach (var activity in _activities)
				{
					// Whichever of the anchor and the clicked row comes first in table order
					// becomes the start, so a range works in either direction. If the click is on
					// the anchor itself, or the anchor is no longer in the list, endId stays empty
					// and nothing changes.
					if (activity.Id == _lastActivityClicked || activity.Id == activityId)
					{
						if (startId == Guid.Empty)
							startId = activity.Id;
						else
						{
							endId = activity.Id;
							break;
						}
					}
				}

				// Select or deselect all activities between start and end
				if (startId != Guid.Empty && endId != Guid.Empty)
				{
					bool found = false;
					// Adds or removes every row from start to end inclusive; for example, rows a,
					// b, c, d with anchor b and a shift-click on d select b, c and d.
					foreach (var activity in _activities)
					{
						if (activity.Id == startId)
							found = true;

						if (found)
						{
							if (mouseEventArgs.ShiftKey)
								_selectedActivities.Add(activity.Id);
							else
								_selectedActivities.Remove(activity.Id);
						}

						if (activity.Id == endId)
							break;
					}
				}
			}
			else
			{
				// Single selection
				if (_selectedActivities.Contains(activityId))
					_selectedActivities.Remove(activityId);
				else
					_selectedActivities.Add(activityId);

				_lastActivityClicked = activityId;
			}

			StateHasChanged();
		}

		/// <summary>
		/// Sets the name for a new tour and creates it from the selected activities.
		/// </summary>
		private async Task SetTourNameAsync(string name)
		{
			// Tour items are the thought ids of the selected rows, gathered in table order and
			// then reversed. A thought selected in several rows appears once for each row.
			var orderedItems = new List<Guid>();
			foreach (var activity in _activities)
			{
				if (_selectedActivities.Contains(activity.Id))
					orderedItems.Add(activity.ObjectId!.Value);
			}
			orderedItems.Reverse();

			// Create tour object
			var section = new Section();
			section.Id = Guid.NewGuid();
			section.Items = orderedItems.ToArray();
			section.Name = name;
			var tour = new BrainTourAttachment();
			tour.Name = name;
			tour.Sections = [section];

			// Write tour to temporary file
			var filePath = Utils.FilterIllegalFilenameCharacters(name, false, true) + ".braintour";
			var finalPath = CoreFilePathResolver.ResolveTempFilePath(filePath);
			// Slashes from the resolved temp path are turned into the platform's directory
			// separator before the file is opened.
			finalPath = finalPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
			// The writer is disposed before the attach step, so the file is fully written and
			// closed when it is moved into the brain.
			using (var stream = new StreamWriter(finalPath))
				BrainTourAttachmentSerializer.WriteBrainTourAttachment(tour, stream);

			// Attach tour to new thought on brain.
			await Task.Run(async () =>
			{
				// Creates a new normal thought named after the tour; the attachment and the
				// success or error alerts happen only when this creation succeeds.
				var response = await BrainContext!.CreateThoughtAsync(Guid.Empty, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false);
				if (response.IsSuccess())
				{
					var thought = response.Thoughts[0];
					// The user's setting is passed to the attach call as its activation flag.
					var activate = ClientInfo.UserSettings.ActivateLastCreatedThought;
					// InternalAndRemoveSource moves the temp file into welrelio, so no copy is left behind.
					// Replace decides what happens if an attachment of that name already
					// exists.
					var responseAttach = await BrainContext!.AttachPathToExistingEntityWithProposedNameAsync(filePath, thought,
						AttachmentDisposition.InternalAndRemoveSource, AttachmentConflictResolution.Replace, ignoreExisting: false, activate, finalPath);
					if (responseAttach.IsSuccess())
					{
						// The short link is looked up for the new thought as a Thought entity,
						// and it is placed in the success message only when it is non-empty.
						var linkResponse = await BrainProvider.GetShortWebLinkAsync(BrainContext!.Brain.AccessContext.UserId, BrainContext!.BrainId, thought.Id, ShortUrlEntityType.Thought);
						if (linkResponse.IsSuccess())
						{
							VenusSession.DisplayAlert(Localizer.Format("BrainActivitySettingsWidget.TourCreatedDescription",
								name, string.IsNullOrEmpty(linkResponse.Item) ? "" : "(" + linkResponse.Item + ")"),
								Localizer["BrainActivitySettingsWidget.TourCreated"]);
						}
						else
						{
							VenusSession.DisplayAlert(Localizer["BrainActivitySettingsWidget.ErrorGettingLinkForTour"]);
						}
					}
					else
					{
						VenusSession.DisplayAlert(Localizer["BrainActivitySettingsWidget.ErrorCreatingTour"]);
					}
				}
			});
		}

		/// <summary>
		/// Exports selected activities as a brain tour with validation for multiple users.
		/// </summary>
		private void ExportTour()
		{
			// Checks run in order: Pro access first, then at least two selected rows, then whether
			// the selection spans more than one user. Only after these does the name dialog open,
			// and its submit runs SetTourNameAsync.
			if (!BrainContext!.Brain.AccessContext.AllowPro)
			{
				PageContainerLocator.Current.ShowProRequiredMessage(ProUpgradeReason.BrainTourExport);
				return;
			}

			// Check if at least two activities are selected
			if (_selectedActivities.Count <= 1)
			{
				VenusSession.DisplayAlert(Localizer["BrainActivitySettingsWidget.SelectAtLeastTwoThoughts"]);
				return;
			}

			// Get the first selected activity's userId
			var firstUserId = _activities.FirstOrDefault(a => _selectedActivities.Contains(a.Id)).UserId;
			var multipleUsersPresent = firstUserId == null || firstUserId.Value == Guid.Empty ||
				_activities.Any(a => _selectedActivities.Contains(a.Id) && (a.UserId != firstUserId));

			if (multipleUsersPresent)
			{
				// The first button (OK) opens the name dialog; the second (Cancel) has a null
				// handler.
				VenusSession.DisplayAlert(Localizer["BrainActivitySettingsWidget.MoreThanOneUserConfirmation"],
					null,
					new string[] { Localizer["Button.OK"], Localizer["Button.Cancel"] },
					new Func<Task>[]
					{
						async () =>
						{
							_tourNameDialog!.Show();
						},
						null!
					});
			}
			else
				_tourNameDialog!.Show();
		}

		/// <summary>
		/// Releases resources by disposing brain context if created for short use.
		/// </summary>
		public void Dispose()
		{
			// A context that came from InteractionContext is left alone; a short-use context is
			// released without waiting, and failures are only logged.
			if (_brainContext != null && _isShortUseBrainContext)
			{
				ShortUseBrainContextCache.ReleaseBrainContextAsync(_brainContext).EnableExceptionLogging();
			}
		}

		/// <summary>
		/// Navigates to the specified thought URL.
		/// </summary>
		private void NavigateToThought(string url)
		{
			NavigationManager.NavigateTo(url);
		}
	}
}
