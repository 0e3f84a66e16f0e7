/*
 * Groups timeline items by calendar day and renders one box per day, with a clickable header and
 * that day's items stacked beneath it. OnParametersSet calls GroupItems on every parameter update
 * to rebuild _groupedItems, and BuildRenderTree then enumerates it. Each header shows a relative
 * date inside a HintDecorator, with text from GetRelativeTimeHint, followed by the short weekday
 * name. Clicking a header passes the day through HandleDayClick to OnDayClicked, and SelectedDay
 * highlights the day whose date matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using VulcanShared.Controls;
using Venus;
using Venus.Controls;

namespace VulcanShared.Controls
{
    public class DayGroupedListWidget : VenusComponentBase
    {
        /// <summary>
        /// One entry to place on the timeline; only the date part of DateTime decides its day
        /// group, and the full value orders it within that day.
        /// </summary>
        public class TimelineItem
        {
            public DateTime DateTime { get; set; }
            public Microsoft.AspNetCore.Components.RenderFragment Content { get; set; }
        }

        [Parameter, EditorRequired]
        public List<TimelineItem> Items { get; set; }

        [Parameter]
        public bool LatestFirst { get; set; }

        [Parameter]
        public EventCallback<DateTime> OnDayClicked { get; set; }
        [Parameter]
        public DateTime? SelectedDay { get; set; }

        [Inject]
        private ILocalizer Localizer { get; set; }

        /// <summary>
        /// Maps each day (midnight DateTime) to its items sorted by time; null when Items is null
        /// or empty.
        /// </summary>
        private Dictionary<DateTime, List<TimelineItem>> _groupedItems;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col");
            // With no groups, only the empty outer flex container is rendered.
            if (_groupedItems != null && _groupedItems.Any())
            {
                foreach (var group in _groupedItems)
                {
                    // Both sides are reduced to .Date, so a SelectedDay with any time of day still
                    // matches its group.
                    var isSelected = SelectedDay.HasValue && group.Key.Date == SelectedDay.Value.Date;
                    var hint = GetRelativeTimeHint(group.Key);

                    builder.OpenElement(2, "div");
                    // Gives each day box an id built from its date, so a given day can be located
                    // in the page.
                    builder.AddAttribute(3, "id", $"day-{group.Key:yyyy-MM-dd}");
                    builder.AddAttribute(4, "class", "rounded-lg border " + (isSelected ? "bg-vapp-btn-selected border-vapp-border" : "border-transparent") + " p-2 mb-2");

                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "font-semibold mb-2 cursor-pointer hover:text-vapp-accent-primary " + (isSelected ? "text-vapp-accent-primary" : "text-vapp-text-primary") + " transition-colors flex flex-row place-items-center");
                    // The lambda captures the loop's group, so each header reports its own day.
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDayClick(group.Key)));

                    builder.OpenComponent<HintDecorator>(8);
                    builder.AddComponentParameter(9, "Text", hint);
                    builder.AddAttribute(10, "ChildContent", (RenderFragment)(childBuilder =>
                    {
                        childBuilder.OpenElement(11, "span");
                        childBuilder.AddContent(12, WelreLio.Core.CoreUtilities.GetRelativeDateString(group.Key, false, true));
                        childBuilder.CloseElement();
                    }));
                    // Keys the per-day HintDecorator by date, because the same sequence numbers
                    // repeat for every group in the loop.
                    builder.SetKey($"hint-{group.Key:yyyy-MM-dd}");
                    builder.CloseComponent();

                    builder.AddMarkupContent(13, "\n");
                    builder.OpenElement(14, "span");
                    builder.AddAttribute(15, "class", "font-normal text-vapp-text-muted text-sm pl-2");
                    // "ddd" gives the abbreviated weekday name in the current culture.
                    builder.AddContent(16, group.Key.ToString("ddd"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(17, "\n");
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "flex flex-col");
                    for (var index = 0; index < group.Value.Count; index++)
                    {
                        var item = group.Value[index];
                        var isFirst = index == 0;
                        var isLast = index == group.Value.Count - 1;
                        var borderClass = "";
                        var roundingClass = "";

                        // Each item draws its top border, so neighbouring items share one divider;
                        // only the last adds a bottom border, and the rounding goes on the outer
                        // corners. For three items, the first gets top, left and right borders
                        // with rounded-t-lg, the middle gets left, right and top, and the last
                        // gets all four with rounded-b-lg. A single item gets a full border and
                        // rounded-lg.
                        if (isFirst && isLast)
                        {
                            borderClass = "border";
                            roundingClass = "rounded-lg";
                        }
                        else if (isFirst)
                        {
                            borderClass = "border-t border-l border-r";
                            roundingClass = "rounded-t-lg";
                        }
                        else if (isLast)
                        {
                            borderClass = "border-b border-l border-r border-t";
                            roundingClass = "rounded-b-lg";
                        }
                        else
                        {
                            borderClass = "border-l border-r border-t";
                        }

                        builder.OpenElement(20, "div");
                        builder.AddAttribute(21, "class", borderClass + " " + roundingClass + " border-vapp-border overflow-hidden");
                        builder.AddContent(22, item.Content);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            GroupItems();
        }

        private void GroupItems()
        {
            // Clearing to null makes BuildRenderTree render no groups.
            if (Items == null || !Items.Any())
            {
                _groupedItems = null;
                return;
            }

            // Keys are item.DateTime.Date, so two items at different times on the same day fall
            // into one group, sorted ascending by full timestamp.
            _groupedItems = Items
                .GroupBy(item => item.DateTime.Date)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(item => item.DateTime).ToList()
                );

            // BuildRenderTree enumerates _groupedItems, so the group order it shows comes from
            // this rebuild from the sorted sequence: newest day first when LatestFirst is set,
            // oldest first otherwise.
            if (LatestFirst)
            {
                _groupedItems = _groupedItems
                    .OrderByDescending(kvp => kvp.Key)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            else
            {
                _groupedItems = _groupedItems
                    .OrderBy(kvp => kvp.Key)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }

        private async Task HandleDayClick(DateTime date)
        {
            // Without a bound delegate the click does nothing.
            if (OnDayClicked.HasDelegate)
            {
                await OnDayClicked.InvokeAsync(date);
            }
        }

        /// <summary>
        /// Returns null for yesterday, today and tomorrow, and a localized "in X" or "X ago" phrase
        /// for other days. Both sides use local midnight, so a day three days ahead gives a
        /// TimeSpan of exactly 3 days, a positive value, and takes Calendar.InFuture.
        /// </summary>
        private string GetRelativeTimeHint(DateTime date)
        {
            var today = DateTime.Today;
            var targetDate = date.Date;

            if (targetDate == today || targetDate == today.AddDays(1) || targetDate == today.AddDays(-1))
            {
                return null;
            }

            var timeSpan = targetDate - today;
            var duration = WelreLio.Core.CoreUtilities.FormatDuration(timeSpan, Localizer);

            // Zero cannot reach here because today returned early above, so any non-positive span
            // is in the past.
            if (timeSpan.TotalDays > 0)
            {
                return Localizer.Format("Calendar.InFuture", duration);
            }
            else
            {
                return Localizer.Format("Calendar.InPast", duration);
            }
        }

    }
}
