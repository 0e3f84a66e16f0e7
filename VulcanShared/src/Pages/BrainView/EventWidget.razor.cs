/*
 * Renders one calendar event as a clickable card wrapped in a context popover: a time or duration
 * badge, reminder and recurrence icons, an optional date line, the summary, the linked thought,
 * the description and any caller-supplied actions. Each time parameters are set, the menu data is
 * rebuilt from the cascaded interaction context, and the popover shows it as a menu list that
 * hides itself once an item is picked. Clicking the card reports the event id through
 * OnEventClicked. Clicking the thought reports the id again when that thought is already active,
 * and otherwise navigates to it. Chevrons beside the text mark an event that runs on from before
 * or past CurrentDate.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using VulcanShared.Commands;
using VulcanShared.Controls;

namespace VulcanShared.Pages.BrainView
{
    public class EventWidget : VenusComponentBase
    {
        # region Dependency Injection

        /// <summary>
        /// Supplies the brain context, brain settings and client id used below; SetupMenu builds no
        /// menu while it is absent.
        /// </summary>
        [CascadingParameter]
        private IInteractionContext InteractionContext { get; set; }

        # endregion

        # region Component-Level DI

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private VulcanCommandManager VulcanCommandManager { get; set; }

        [Inject]
        private VulcanInteractionManager InteractionManager { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        # endregion

        # region Fields

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree after the first render, so it is null
        /// until then.
        /// </summary>
        private ContextPopover _contextPopover;
        /// <summary>
        /// Rebuilt in SetupMenu on every parameter update; it keeps its previous value, or null,
        /// whenever Event or InteractionContext is missing.
        /// </summary>
        private MenuData _menuData;

        # endregion

        # region Parameters

        /// <summary>
        /// The derived properties and render code dereference Event without null checks.
        /// </summary>
        [Parameter, EditorRequired]
        public CalendarEvent Event { get; set; }

        /// <summary>
        /// Receives the event's Id both on a card click and on a click on a thought that is already
        /// active.
        /// </summary>
        [Parameter]
        public EventCallback<Guid> OnEventClicked { get; set; }

        /// <summary>
        /// The day this widget is shown for; the two continuation properties compare it with the
        /// event's dates.
        /// </summary>
        [Parameter]
        public DateTime CurrentDate { get; set; }

        [Parameter]
        public RenderFragment CustomActions { get; set; }

        /// <summary>
        /// Also hides the chevrons that would otherwise sit beside the thought.
        /// </summary>
        [Parameter]
        public bool HideThoughtControl { get; set; }

        /// <summary>
        /// When set, a date line is shown instead of any continuation chevrons.
        /// </summary>
        [Parameter]
        public bool ShowEventDate { get; set; }

        # endregion

        # region Derived properties

        private BrainContext BrainContext => InteractionContext?.BrainContext;

        /// <summary>
        /// Highlights the bell only when a reminder is set and not dismissed; ReminderIcon below
        /// uses the same test.
        /// </summary>
        private string ReminderColor
        {
            get
            {
                if (!Event.ReminderMinutes.HasValue || Event.IsDismissed)
                {
                    return "text-vapp-text-muted";
                }
                return "text-vapp-accent-primary";
            }
        }

        private string ReminderIcon
        {
            get
            {
                if (!Event.ReminderMinutes.HasValue || Event.IsDismissed)
                {
                    return "fa-bell";
                }
                return "fa-bell-on";
            }
        }

        /// <summary>
        /// Pairs with IconColorStyle, and both derive from Event.CachedColor, so the badge gets
        /// either the muted class or an inline colour.
        /// </summary>
        private string IconColorClass
        {
            get
            {
                if (!string.IsNullOrEmpty(IconColorStyle))
                {
                    return ""; // Remove text-vapp-text-muted if there's a custom color
                }
                return "text-vapp-text-muted";
            }
        }
        
        /// <summary>
        /// For example, a CachedColor of R=255, G=128, B=0 gives "color: #FF8000;"; with no colour
        /// the result is null and no inline style is produced.
        /// </summary>
        private string IconColorStyle
        {
            get
            {
                var hexColor = ColorToHexString(Event.CachedColor);
                if (hexColor == null)
                {
                    return null;
                }
                return $"color: {hexColor};";
            }
        }

        /// <summary>
        /// Drives only the date line shown under ShowEventDate. A timed event from Mar 3 22:00 to
        /// Mar 4 01:00 counts as multi-day, because its end is not made exclusive.
        /// </summary>
        private bool IsMultiDayEvent
        {
            get
            {
                // For all-day events the end is treated as exclusive by one day. An all-day event from Mar 3 00:00 to
                // Mar 4 00:00 compares Mar 3 with Mar 3, so it counts as a single day.
                return Event.LocalStartDateTime.Date != (Event.IsAllDay ? Event.LocalEndDateTime.AddDays(-1) : Event.LocalEndDateTime).Date;
            }
        }

        /// <summary>
        /// Compares against the start's date only, so an event starting Mar 3 14:00 gives true for
        /// a CurrentDate of Mar 4 and false for Mar 3.
        /// </summary>
        private bool ContinuesFromPreviousDay
        {
            get
            {
                return CurrentDate > Event.LocalStartDateTime.Date;
            }
        }

        /// <summary>
        /// For timed events the end's own date is the last day: an event ending Mar 5 10:00 gives
        /// true for Mar 4 and false for Mar 5.
        /// </summary>
        private bool ContinuesToNextDay
        {
            get
            {
                // Uses the same exclusive end for all-day events: for an all-day event Mar 3 to Mar 6 00:00 the last
                // shown day is Mar 5, so a CurrentDate of Mar 4 gives true and Mar 5 gives false.
                return CurrentDate < (Event.IsAllDay ? Event.LocalEndDateTime.AddDays(-1) : Event.LocalEndDateTime).Date;
            }
        }

        /// <summary>
        /// The comparison ignores case, so a summary differing from the thought name only in letter
        /// case is hidden too; with no cached thought, the summary is always shown.
        /// </summary>
        private bool ShouldShowSummary
        {
            get
            {
                // Don't show summary if it's the same as thought content (which will be shown above it)
                // This can happen when thought has inline tags - the cached summary would be 
                // identical to the thought name with inline tags
                return Event.CachedThought == null || 
                       !string.Equals(Event.Summary, Event.CachedThought.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        # endregion

        # region Rendering

        /// <summary>
        /// Sequence numbers are fixed per source position across this method and the two fragments
        /// it passes in, and Blazor diffs by them, so each must stay constant and unique when
        /// editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ContextPopover>(0);
            builder.AddComponentParameter(1, "PlaceOverlayUnderContentRoot", true);
            builder.AddAttribute(2, "ChildContent", new RenderFragment(RenderEventContent));
            builder.AddAttribute(80, "PopoverContent", new RenderFragment(RenderPopoverContent));
            // The captured instance lets OnMenuItemClickedAsync close the popover from code.
            builder.AddComponentReferenceCapture(84, value => _contextPopover = (ContextPopover)value);
            builder.CloseComponent();
        }

        private void RenderEventContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "text-sm cursor-pointer bg-vapp-surface-2 hover:bg-vapp-surface-3 text-vapp-text-primary p-2 transition-colors");
            // A click anywhere on the card goes to HandleClick unless a child stops propagation,
            // as the thought control's wrapper does.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex flex-row gap-2");

            // Time column
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "w-16 flex-none flex flex-col gap-1 items-start");

            // Timed events show the start time on the badge, and the hover hint shows start and
            // end joined by " - ".
            if (!Event.IsAllDay)
            {
                var timeRange = WelreLio.Core.CoreUtilities.GetTimeString(Event.LocalStartDateTime, false) + " - " +
                                WelreLio.Core.CoreUtilities.GetTimeString(Event.LocalEndDateTime, false);

                builder.OpenComponent<HintDecorator>(10);
                builder.AddComponentParameter(11, "Text", timeRange);
                builder.AddAttribute(12, "ChildContent", (RenderFragment)(badgeBuilder =>
                {
                    badgeBuilder.OpenElement(13, "span");
                    badgeBuilder.AddAttribute(14, "class", IconColorClass + " border rounded text-xs pt-0.5 px-1 border-vapp-border");
                    badgeBuilder.AddAttribute(15, "style", IconColorStyle);
                    badgeBuilder.AddContent(16, WelreLio.Core.CoreUtilities.GetTimeString(Event.LocalStartDateTime, false));
                    badgeBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                string dateHint;
                int dayCount;
                // All-day ends are exclusive, so Mar 3 00:00 to Mar 4 00:00 matches exactly and
                // gets the localized all-day hint with a one-day duration.
                if (Event.LocalStartDateTime == Event.LocalEndDateTime.AddDays(-1))
                {
                    dateHint = Localizer["Calendar.AllDay", 0];
                    dayCount = 1;
                }
                else
                {
                    // The displayed end is one day before the stored end: Mar 3 to Mar 6 00:00
                    // gives a hint covering Mar 3 to Mar 5.
                    dateHint = WelreLio.Core.Localization.ToShortString(Event.LocalStartDateTime, true, true, false, false) + " - " +
                               WelreLio.Core.Localization.ToShortString(Event.LocalEndDateTime - TimeSpan.FromDays(1), true, true, false, false);
                    // The cast truncates TotalDays, so Mar 3 to Mar 6 00:00 gives 3 days, which
                    // FormatDuration then turns into text.
                    dayCount = (int)(Event.LocalEndDateTime - Event.LocalStartDateTime).TotalDays;
                }
                var durationText = WelreLio.Core.CoreUtilities.FormatDuration(TimeSpan.FromDays(dayCount), Localizer);

                builder.OpenComponent<HintDecorator>(17);
                builder.AddComponentParameter(18, "Text", dateHint);
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(badgeBuilder =>
                {
                    badgeBuilder.OpenElement(20, "span");
                    badgeBuilder.AddAttribute(21, "class", IconColorClass + " border rounded text-xs pt-0.5 px-1 border-vapp-border");
                    badgeBuilder.AddAttribute(22, "style", IconColorStyle);
                    badgeBuilder.AddContent(23, durationText);
                    badgeBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            // The icon row is emitted only when at least one of the two icons will be inside it.
            if (Event.HasRecurrence || Event.ReminderMinutes.HasValue)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "flex flex-row gap-1");

                if (Event.ReminderMinutes.HasValue)
                {
                    var reminderLabel = Localizer["Calendar.Reminder", 0];
                    var minutesBeforeLabel = Localizer["Calendar.MinutesBefore", 0];
                    // With a reminder of 15 the hint reads the localized reminder label, a colon,
                    // 15 and the localized minutes-before label.
                    var reminderHint = $"{reminderLabel}: {Event.ReminderMinutes.Value} {minutesBeforeLabel}";

                    builder.OpenComponent<HintDecorator>(26);
                    builder.AddComponentParameter(27, "Text", reminderHint);
                    builder.AddAttribute(28, "ChildContent", (RenderFragment)(iconBuilder =>
                    {
                        iconBuilder.OpenElement(29, "span");
                        // Inside this branch ReminderMinutes always has a value, so the colour and
                        // icon vary only with IsDismissed.
                        iconBuilder.AddAttribute(30, "class", ReminderColor);
                        iconBuilder.OpenElement(31, "i");
                        iconBuilder.AddAttribute(32, "class", "fas fa-sm fa-fw " + ReminderIcon);
                        iconBuilder.CloseElement();
                        iconBuilder.CloseElement();
                    }));
                    builder.CloseComponent();
                }

                if (Event.HasRecurrence)
                {
                    string recurrenceHint = Localizer["Calendar.CustomRecurrence", 0];
                    if (!string.IsNullOrEmpty(Event.RecurrenceData))
                    {
                        try
                        {
                            // The summary is built from the stored StartDateTime rather than the
                            // local one, and any exception while parsing or summarizing leaves the
                            // generic localized text.
                            recurrenceHint = RecurrenceModel.Deserialize(Event.RecurrenceData).GetSummary(Event.StartDateTime);
                        }
                        catch
                        {
                            // Fall back to the generic recurrence text
                        }
                    }

                    builder.OpenComponent<HintDecorator>(33);
                    builder.AddComponentParameter(34, "Text", recurrenceHint);
                    builder.AddAttribute(35, "ChildContent", (RenderFragment)(iconBuilder =>
                    {
                        iconBuilder.AddMarkupContent(36, "<span class=\"text-vapp-text-muted\"><i class=\"fas fa-sm fa-fw fa-repeat\"></i></span>");
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            // Content column
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "flex flex-col gap-1 flex-1 relative");

            if (ShowEventDate)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "text-xs text-vapp-text-muted");
                // Multi-day all-day events show the day before the exclusive end, while timed
                // events show the end's own date.
                if (IsMultiDayEvent)
                {
                    if (Event.IsAllDay)
                    {
                        builder.OpenElement(42, "span");
                        builder.AddContent(43, WelreLio.Core.CoreUtilities.GetRelativeDateString(Event.LocalStartDateTime, false, true));
                        builder.AddContent(44, " - ");
                        builder.AddContent(45, WelreLio.Core.CoreUtilities.GetRelativeDateString(Event.LocalEndDateTime.AddDays(-1), false, true));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(46, "span");
                        builder.AddContent(47, WelreLio.Core.CoreUtilities.GetRelativeDateString(Event.LocalStartDateTime, false, true));
                        builder.AddContent(48, " - ");
                        builder.AddContent(49, WelreLio.Core.CoreUtilities.GetRelativeDateString(Event.LocalEndDateTime, false, true));
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddContent(50, WelreLio.Core.CoreUtilities.GetRelativeDateString(Event.LocalStartDateTime, false, true));
                }
                builder.CloseElement();
            }

            if (ShouldShowSummary)
            {
                // When the summary is shown it carries the chevrons; otherwise the thought row
                // below takes them.
                if (ContinuesFromPreviousDay && !ShowEventDate)
                {
                    builder.AddMarkupContent(51, "<i class=\"fas fa-xs fa-chevron-left text-vapp-text-muted absolute -left-3 top-2.5\"></i>");
                }
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "flex items-start");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "flex-1 text-vapp-text-primary");
                builder.AddContent(56, Event.Summary);
                builder.CloseElement();
                if (ContinuesToNextDay && !ShowEventDate)
                {
                    builder.AddMarkupContent(57, "<i class=\"fas fa-xs fa-chevron-right text-vapp-text-muted ml-1 flex-shrink-0 mt-2.5\"></i>");
                }
                builder.CloseElement();
            }

            if (Event.CachedThought != null && !HideThoughtControl)
            {
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "flex items-start relative");
                if (!ShouldShowSummary && ContinuesFromPreviousDay && !ShowEventDate)
                {
                    builder.AddMarkupContent(60, "<i class=\"fas fa-xs fa-chevron-left text-vapp-text-muted absolute -left-3 top-2.5\"></i>");
                }
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "flex-1");
                // Stops the click from also reaching the card's HandleClick, so a thought click
                // runs only HandleThoughtClicked.
                builder.AddEventStopPropagationAttribute(63, "onclick", true);
                builder.OpenComponent<ContentAreaThoughtControl>(64);
                builder.AddComponentParameter(65, "Thought", Event.CachedThought);
                builder.AddComponentParameter(66, "BrainSettings", InteractionContext.BrainSettings);
                builder.AddComponentParameter(67, "ClientId", InteractionContext.ClientInfo.ClientId);
                // The thought is shown read-only here; clicks are handled through OnClickCallback.
                builder.AddComponentParameter(68, "CanWrite", false);
                builder.AddComponentParameter(69, "OnClickCallback", EventCallback.Factory.Create<Thought>(this, HandleThoughtClicked));
                builder.AddComponentParameter(70, "ShowIconPlaceholder", false);
                builder.CloseComponent();
                builder.CloseElement();
                if (!ShouldShowSummary && ContinuesToNextDay && !ShowEventDate)
                {
                    builder.AddMarkupContent(71, "<i class=\"fas fa-xs fa-chevron-right text-vapp-text-muted ml-1 flex-shrink-0 mt-2.5\"></i>");
                }
                builder.CloseElement();
            }
            else if (!ShouldShowSummary && !HideThoughtControl && !ShowEventDate)
            {
                if (ContinuesFromPreviousDay || ContinuesToNextDay)
                {
                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "flex items-start relative");
                    if (ContinuesFromPreviousDay)
                    {
                        builder.AddMarkupContent(74, "<i class=\"fas fa-xs fa-chevron-left text-vapp-text-muted absolute -left-3 top-0\"></i>");
                    }
                    if (ContinuesToNextDay)
                    {
                        builder.AddMarkupContent(75, "<i class=\"fas fa-xs fa-chevron-right text-vapp-text-muted ml-auto flex-shrink-0\"></i>");
                    }
                    builder.CloseElement();
                }
            }

            if (!string.IsNullOrEmpty(Event.Description))
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "text-vapp-text-primary");
                builder.AddContent(78, Event.Description);
                builder.CloseElement();
            }

            builder.CloseElement();

            // Caller actions render after the content column, inside the same flex row.
            if (CustomActions != null)
            {
                builder.AddContent(79, CustomActions);
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the current _menuData, which is null if SetupMenu has not yet built one.
        /// </summary>
        private void RenderPopoverContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MenuListControl>(81);
            builder.AddComponentParameter(82, "MenuData", _menuData);
            builder.AddComponentParameter(83, "OnMenuItemClickedAsync", new Func<string, Task>(OnMenuItemClickedAsync));
            builder.CloseComponent();
        }

        # endregion

        # region Lifecycle hooks

        /// <summary>
        /// Runs on every parameter update, so the menu always reflects the event currently passed
        /// in.
        /// </summary>
        protected override void OnParametersSet()
        {
            SetupMenu();
        }

        # endregion

        # region Private methods

        private void SetupMenu()
        {
            // Initialize must come before GetMenuData, since the menu is read from the interaction
            // manager's state.
            if (Event != null && InteractionContext != null)
            {
                // Set the interaction context with the calendar event for command enablement checking
                InteractionManager.Initialize(InteractionContext, calendarEvent: Event);
                _menuData = VulcanCommandManager.GetMenuData("CalendarEventContextMenu", InteractionManager);
            }
        }

        # endregion

        # region Event handlers

        private async Task HandleClick()
        {
            await OnEventClicked.InvokeAsync(Event.Id);
        }

        /// <summary>
        /// Closes the popover once an item is chosen; the null-conditional covers a click arriving
        /// before the reference capture has run.
        /// </summary>
        private async Task OnMenuItemClickedAsync(string commandId)
        {
            // Hide the popover after command execution
            _contextPopover?.HidePopover();
        }

        /// <summary>
        /// Each channel is written as two uppercase hex digits and alpha is dropped, for example
        /// R=10, G=200, B=255 gives "#0AC8FF".
        /// </summary>
        private string ColorToHexString(WelreLio.Graphics.Color? color)
        {
            if (!color.HasValue)
            {
                return null;
            }

            return $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}";
        }

        /// <summary>
        /// Does nothing when there is no cached thought or no brain context, and compares ids so
        /// that an already active thought only reselects the event instead of navigating.
        /// </summary>
        private async Task HandleThoughtClicked()
        {
            if (Event?.CachedThought != null && BrainContext != null)
            {
                // Check if the thought being clicked is the current active thought
                var currentActiveThoughtId = BrainContext.ActiveThought?.Id;
                var clickedThoughtId = Event.CachedThought.Id;
                
                if (currentActiveThoughtId == clickedThoughtId)
                {
                    // Same thought is selected - update event selection only
                    await OnEventClicked.InvokeAsync(Event.Id);
                }
                else
                {
                    // Different thought - navigate to it
                    NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(
                        BrainContext.BrainId, 
                        Event.CachedThought.Id));
                }
            }
        }

        # endregion
    }
}
