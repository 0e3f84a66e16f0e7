/*
 * Builds an admin panel that loads recorded activity once per refresh and shows it two ways: as a
 * table of totals over six windows, and as three sets of bar charts. RefreshAsync clears every
 * list and renders the emptied panel. It then fetches the last 30 days through ActivityLogger into
 * activitiesCache, asks the logger for each row's counts from that cache, and calls
 * StateHasChanged after each row. Next it groups the chart lists by period and hands them to
 * CountActivityTypesAndAdd, which appends one count per type per bucket. BuildRenderTree only
 * reads this state: it draws the rows in list order and draws each period's charts only when that
 * period's lists hold data.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Sys;
using Venus;
using Venus.Helpers;

namespace VulcanShared.Controls;

/// <summary>
/// Admin panel that shows recorded activity as a table of totals over fixed windows and as bar
/// charts of per-minute, per-hour and per-day counts. All data comes from a single 30-day fetch
/// held in activitiesCache.
/// </summary>
public class ActivitySummaryControl : VenusComponentBase
{
    /// <summary>
    /// Set by the component framework before any lifecycle method runs. It is the only source of
    /// data here: one fetch, the per-window totals, and every per-bucket count.
    /// </summary>
    [Inject]
    private IActivityLogger ActivityLogger { get; set; }
    /// <summary>
    /// Supplies the page title and the eleven table header texts. The chart headings and the button
    /// label are fixed strings and do not go through it.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; }

    /// <summary>
    /// One row per total window, filled by RefreshAsync in ascending window order (1 hour to 7
    /// days), which is the order the table shows them.
    /// </summary>
    private List<ActivitySummary> _activtySummaries = new List<ActivitySummary>();
    /// <summary>
    /// The 21 chart lists below are filled in lockstep by CountActivityTypesAndAdd. Within each
    /// period (minute, hour, day), all seven lists always get the same number of entries, ordered
    /// oldest bucket first.
    /// </summary>
    private List<int> _minuteThoughts = new List<int>();
    private List<int> _minuteAccounts = new List<int>();
    private List<int> _minuteSearches = new List<int>();
    private List<int> _minuteEdits = new List<int>();
    private List<int> _minuteBrains = new List<int>();
    private List<int> _minuteLogins = new List<int>();
    private List<int> _minuteExternalLogins = new List<int>();
    /// <summary>
    /// The hour lists hold 24 entries after a refresh. Entry 0 covers 24 to 23 hours ago and entry
    /// 23 covers the last hour up to now.
    /// </summary>
    private List<int> _hourThoughts = new List<int>();
    private List<int> _hourAccounts = new List<int>();
    private List<int> _hourSearches = new List<int>();
    private List<int> _hourEdits = new List<int>();
    private List<int> _hourBrains = new List<int>();
    private List<int> _hourLogins = new List<int>();
    private List<int> _hourExternalLogins = new List<int>();
    /// <summary>
    /// The day lists hold 30 entries after a refresh. Entry 0 starts at now minus 30 days, which is
    /// the same instant the fetch in RefreshAsync starts from, so the oldest bucket lies fully
    /// inside the cache.
    /// </summary>
    private List<int> _dayThoughts = new List<int>();
    private List<int> _dayAccounts = new List<int>();
    private List<int> _daySearches = new List<int>();
    private List<int> _dayEdits = new List<int>();
    private List<int> _dayBrains = new List<int>();
    private List<int> _dayLogins = new List<int>();
    private List<int> _dayExternalLogins = new List<int>();

    /// <summary>
    /// Every row in the last 30 days, as fetched by RefreshAsync. The totals and the chart buckets
    /// are counted from this list rather than by further queries, so no window may reach back more
    /// than 30 days.
    /// </summary>
    private List<Activity> activitiesCache;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders.
    /// Elements inside a loop reuse the same numbers on every pass. When editing, keep each number
    /// unique and in ascending source order.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Top bar: the render timestamp on the left and the Refresh button on the right. flex-grow
        // on the timestamp pushes the button to the right edge.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-row items-center gap-4");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "flex-grow h1 mt-6");
        // Shows the time of this render, not the time the data was fetched.
        __builder.AddContent(4, DateTime.UtcNow);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\n    ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "flex-shrink-0 btn w-fit");
        // The callback is bound to this component, so once the Task from RefreshAsync completes
        // the component renders again. That final render is what shows the charts after a button
        // click, since RefreshAsync does not call StateHasChanged after filling them.
        __builder.AddAttribute(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshAsync));
        __builder.AddMarkupContent(9, "<i class=\"fas fa-fw fa-refresh pr-2\"></i>Refresh");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n\n");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "h2 mt-6");
        // Section title for the totals table. A colon is appended as separate content.
        __builder.AddContent(13, Localizer["ServerActivityControl.Title"]);
        __builder.AddContent(14, ":");
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n");
        // Totals table. Each header cell below must stay at the same position as the body cell
        // that shows its value. Adding or moving a column means changing both places together.
        __builder.OpenElement(16, "table");
        __builder.AddAttribute(17, "class", "table-fixed mt-4 text-center rounded bg-vapp-surface-3 min-h-[3rem]");
        __builder.OpenElement(18, "thead");
        __builder.OpenElement(19, "tr");
        __builder.AddAttribute(20, "class", "border-b border-b-vapp-border");
        // The first column holds the window label (the row's name, such as "1 hour"), not a
        // timestamp.
        __builder.OpenElement(21, "th");
        __builder.AddAttribute(22, "class", "w-32 mx-2");
        __builder.AddContent(23, Localizer["ServerActivityControl.Time"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n        ");
        // From here the headers pair with the body cells in order. ThoughtActivations goes with
        // counts.Activations, ThoughtEdits with Edits, BrainOpens with Opens, UserLogins with
        // Logins, NewAccounts with AccountsCreated, and AuthenticatedUsers with Users.
        __builder.OpenElement(25, "th");
        __builder.AddAttribute(26, "class", "w-20 mx-2");
        __builder.AddContent(27, Localizer["ServerActivityControl.ThoughtActivations"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n        ");
        __builder.OpenElement(29, "th");
        __builder.AddAttribute(30, "class", "w-20 mx-2");
        __builder.AddContent(31, Localizer["ServerActivityControl.Searches"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\n        ");
        __builder.OpenElement(33, "th");
        __builder.AddAttribute(34, "class", "w-20 mx-2");
        __builder.AddContent(35, Localizer["ServerActivityControl.ThoughtEdits"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n        ");
        __builder.OpenElement(37, "th");
        __builder.AddAttribute(38, "class", "w-20 mx-2");
        __builder.AddContent(39, Localizer["ServerActivityControl.BrainOpens"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n        ");
        __builder.OpenElement(41, "th");
        __builder.AddAttribute(42, "class", "w-20 mx-2");
        __builder.AddContent(43, Localizer["ServerActivityControl.UserLogins"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\n        ");
        __builder.OpenElement(45, "th");
        __builder.AddAttribute(46, "class", "w-20 mx-2");
        __builder.AddContent(47, Localizer["ServerActivityControl.ExternalLogins"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\n        ");
        __builder.OpenElement(49, "th");
        __builder.AddAttribute(50, "class", "w-20 mx-2");
        __builder.AddContent(51, Localizer["ServerActivityControl.NewAccounts"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(52, "\n        ");
        __builder.OpenElement(53, "th");
        __builder.AddAttribute(54, "class", "w-20 mx-2");
        __builder.AddContent(55, Localizer["ServerActivityControl.Sessions"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\n        ");
        __builder.OpenElement(57, "th");
        __builder.AddAttribute(58, "class", "w-20 mx-2");
        __builder.AddContent(59, Localizer["ServerActivityControl.AuthenticatedUsers"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\n        ");
        __builder.OpenElement(61, "th");
        __builder.AddAttribute(62, "class", "w-20 mx-2");
        __builder.AddContent(63, Localizer["ServerActivityControl.AnonymousUsers"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\n    ");
        __builder.OpenElement(65, "tbody");
        // Empty between ClearData and the end of the fetch, so the table shows only its header
        // while loading.
        foreach (ActivitySummary activitySummary in _activtySummaries) {
            // One row per window, with eleven cells in the same order as the eleven header cells.
            // Until RefreshAsync reaches a row in its counting loop, that row's counts field has
            // not been set by this code.
            __builder.OpenElement(66, "tr");
            __builder.OpenElement(67, "td");
            __builder.AddContent(68, activitySummary.name);
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n            ");
            __builder.OpenElement(70, "td");
            // Values are written as AddContent, so the renderer turns each count into text. No
            // number formatting is applied.
            __builder.AddContent(71, activitySummary.counts.Activations);
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\n            ");
            __builder.OpenElement(73, "td");
            __builder.AddContent(74, activitySummary.counts.Searches);
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n            ");
            __builder.OpenElement(76, "td");
            __builder.AddContent(77, activitySummary.counts.Edits);
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\n            ");
            __builder.OpenElement(79, "td");
            __builder.AddContent(80, activitySummary.counts.Opens);
            __builder.CloseElement();
            __builder.AddMarkupContent(81, "\n            ");
            __builder.OpenElement(82, "td");
            __builder.AddContent(83, activitySummary.counts.Logins);
            __builder.CloseElement();
            __builder.AddMarkupContent(84, "\n            ");
            __builder.OpenElement(85, "td");
            __builder.AddContent(86, activitySummary.counts.ExternalLogins);
            __builder.CloseElement();
            __builder.AddMarkupContent(87, "\n            ");
            __builder.OpenElement(88, "td");
            __builder.AddContent(89, activitySummary.counts.AccountsCreated);
            __builder.CloseElement();
            __builder.AddMarkupContent(90, "\n            ");
            __builder.OpenElement(91, "td");
            __builder.AddContent(92, activitySummary.counts.Sessions);
            __builder.CloseElement();
            __builder.AddMarkupContent(93, "\n            ");
            __builder.OpenElement(94, "td");
            __builder.AddContent(95, activitySummary.counts.Users);
            __builder.CloseElement();
            __builder.AddMarkupContent(96, "\n            ");
            __builder.OpenElement(97, "td");
            __builder.AddContent(98, activitySummary.counts.AnonymousUsers);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(99, "\n\n");
        // Grid holding up to three period sections: one column by default, two at the mdlg
        // breakpoint and three at lg. A period whose lists are empty adds no cell, so the
        // remaining sections move up.
        __builder.OpenElement(100, "div");
        __builder.AddAttribute(101, "class", "grid grid-cols-1 mdlg:grid-cols-2 lg:grid-cols-3");
        // Enumerable.Max throws on an empty sequence. Checking the logins list is enough for this
        // whole section, because all seven minute lists are filled together and are either all
        // empty or all 60 long.
        if (Enumerable.Any(_minuteLogins)) {
            // Minute section. Every series in it uses 60 bars of 4px each, so each chart is 240px
            // wide.
            __builder.OpenElement(102, "div");
            __builder.AddMarkupContent(103, "<div class=\"h2 mt-6 mb-1\">Last 60 minutes:</div>\n\n            ");
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(106, "div");
            // The max label is the largest raw count among the buckets, not the tallest bar
            // height. This lets readers read off the peak even though the heights are scaled.
            __builder.AddContent(107, "Thts (max ");
            __builder.AddContent(108, Enumerable.Max(_minuteThoughts));
            __builder.AddContent(109, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(110, "\n                ");
            __builder.OpenElement(111, "div");
            // items-end lines the bars up along the bottom edge. min-h-[3rem] keeps the box
            // visible when every bar is short or zero high.
            __builder.AddAttribute(112, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            // One bar per bucket, drawn left to right oldest first, because the list is filled
            // from the oldest bucket forward.
            foreach (int num in _minuteThoughts) {
                __builder.OpenElement(113, "div");
                // Minute bars use the raw count times a per-series factor. For example, 7 thoughts
                // in one minute gives a 14px bar.
                __builder.AddAttribute(114, "style", "height: " + ((num * 2).ToCss()) + "px; width: 4px; background-color: #2563eb;");
                // The tooltip shows the raw count for the bucket. The height alone cannot be read
                // back reliably, because each series uses its own factor.
                __builder.AddAttribute(115, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(116, "\n            ");
            __builder.OpenElement(117, "div");
            __builder.AddAttribute(118, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(119, "div");
            __builder.AddContent(120, "Searches (max ");
            __builder.AddContent(121, Enumerable.Max(_minuteSearches));
            __builder.AddContent(122, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(123, "\n                ");
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteSearches) {
                __builder.OpenElement(126, "div");
                // The searches factor is 5. For example, 4 searches in one minute gives a 20px
                // bar.
                __builder.AddAttribute(127, "style", "height: " + ((num * 5).ToCss()) + "px; width: 4px; background-color: #FACD22;");
                __builder.AddAttribute(128, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(129, "\n            ");
            __builder.OpenElement(130, "div");
            __builder.AddAttribute(131, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(132, "div");
            __builder.AddContent(133, "Edits (max ");
            __builder.AddContent(134, Enumerable.Max(_minuteEdits));
            __builder.AddContent(135, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\n                ");
            __builder.OpenElement(137, "div");
            __builder.AddAttribute(138, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteEdits) {
                __builder.OpenElement(139, "div");
                // The edits factor is 10. For example, 3 edits in one minute gives 30px. Bar
                // heights have no upper limit, so a busy minute can make this chart much taller
                // than its neighbours.
                __builder.AddAttribute(140, "style", "height: " + ((num * 10).ToCss()) + "px; width: 4px; background-color: #10b981;");
                __builder.AddAttribute(141, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(142, "\n            ");
            __builder.OpenElement(143, "div");
            __builder.AddAttribute(144, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(145, "div");
            __builder.AddContent(146, "Brains (max ");
            __builder.AddContent(147, Enumerable.Max(_minuteBrains));
            __builder.AddContent(148, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(149, "\n                ");
            __builder.OpenElement(150, "div");
            __builder.AddAttribute(151, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteBrains) {
                __builder.OpenElement(152, "div");
                // The brains factor is 3. For example, 5 brain opens in one minute gives 15px.
                __builder.AddAttribute(153, "style", "height: " + ((num * 3).ToCss()) + "px; width: 4px; background-color: #f00;");
                __builder.AddAttribute(154, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n            ");
            __builder.OpenElement(156, "div");
            __builder.AddAttribute(157, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(158, "div");
            __builder.AddContent(159, "Logins (max ");
            __builder.AddContent(160, Enumerable.Max(_minuteLogins));
            __builder.AddContent(161, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(162, "\n                ");
            __builder.OpenElement(163, "div");
            __builder.AddAttribute(164, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteLogins) {
                __builder.OpenElement(165, "div");
                // Logins use a factor of 10 on the minute chart. For example, 2 logins gives 20px.
                __builder.AddAttribute(166, "style", "height: " + ((num * 10).ToCss()) + "px; width: 4px; background-color: #888;");
                __builder.AddAttribute(167, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(168, "\n            ");
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(171, "div");
            __builder.AddContent(172, "External Logins (max ");
            __builder.AddContent(173, Enumerable.Max(_minuteExternalLogins));
            __builder.AddContent(174, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(175, "\n                ");
            __builder.OpenElement(176, "div");
            __builder.AddAttribute(177, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteExternalLogins) {
                __builder.OpenElement(178, "div");
                // External logins also use 10 here, while the hour and day charts use 20 for this
                // series.
                __builder.AddAttribute(179, "style", "height: " + ((num * 10).ToCss()) + "px; width: 4px; background-color: #0ea5e9;");
                __builder.AddAttribute(180, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(181, "\n            ");
            __builder.OpenElement(182, "div");
            __builder.AddAttribute(183, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(184, "div");
            __builder.AddContent(185, "New Accounts (max ");
            __builder.AddContent(186, Enumerable.Max(_minuteAccounts));
            __builder.AddContent(187, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(188, "\n                ");
            __builder.OpenElement(189, "div");
            __builder.AddAttribute(190, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _minuteAccounts) {
                __builder.OpenElement(191, "div");
                // New accounts use 10 on the minute chart, while the hour and day charts use 200.
                // For example, 1 new account in a minute gives 10px here.
                __builder.AddAttribute(192, "style", "height: " + ((num * 10).ToCss()) + "px; width: 4px; background-color: #80f;");
                __builder.AddAttribute(193, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The same guard as the minute section. All seven hour lists are filled together and are
        // either all empty or all 24 long.
        if (Enumerable.Any(_hourLogins)) {
            // Hour section. It has 24 bars of 8px each, so each chart is 192px wide.
            __builder.OpenElement(194, "div");
            // The heading text is fixed. It must agree with the bucket count passed to
            // CountActivityTypesAndAdd for the hour lists.
            __builder.AddMarkupContent(195, "<div class=\"h2 mt-6 mb-1\">Last 24 hours:</div>\n\n            ");
            __builder.OpenElement(196, "div");
            __builder.AddAttribute(197, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(198, "div");
            __builder.AddContent(199, "Thts (max ");
            __builder.AddContent(200, Enumerable.Max(_hourThoughts));
            __builder.AddContent(201, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(202, "\n                ");
            __builder.OpenElement(203, "div");
            __builder.AddAttribute(204, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            // Hour and day heights are doubles, so they can be fractions of a pixel. For example,
            // 1 thought in an hour gives 2 / 60 ≈ 0.033px, which draws as almost nothing.
            foreach (int num in _hourThoughts) {
                __builder.OpenElement(205, "div");
                // Dividing an hourly count by 60 puts it on the per-minute scale of the chart
                // above. For example, 120 thoughts in one hour gives 120 * 2 / 60 = 4px, the same
                // height as 2 thoughts in every minute.
                __builder.AddAttribute(206, "style", "height: " + ((num * 2.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #2563eb;");
                __builder.AddAttribute(207, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(208, "\n            ");
            __builder.OpenElement(209, "div");
            __builder.AddAttribute(210, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(211, "div");
            __builder.AddContent(212, "Searches (max ");
            __builder.AddContent(213, Enumerable.Max(_hourSearches));
            __builder.AddContent(214, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(215, "\n                ");
            __builder.OpenElement(216, "div");
            __builder.AddAttribute(217, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourSearches) {
                __builder.OpenElement(218, "div");
                // Same factor 5 as the minute chart, scaled by 60. For example, 60 searches in one
                // hour gives 60 * 5 / 60 = 5px.
                __builder.AddAttribute(219, "style", "height: " + ((num * 5.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #FACD22;");
                __builder.AddAttribute(220, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(221, "\n            ");
            __builder.OpenElement(222, "div");
            __builder.AddAttribute(223, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(224, "div");
            __builder.AddContent(225, "Edits (max ");
            __builder.AddContent(226, Enumerable.Max(_hourEdits));
            __builder.AddContent(227, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(228, "\n                ");
            __builder.OpenElement(229, "div");
            __builder.AddAttribute(230, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourEdits) {
                __builder.OpenElement(231, "div");
                // For example, 12 edits in one hour gives 12 * 10 / 60 = 2px.
                __builder.AddAttribute(232, "style", "height: " + ((num * 10.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #10b981;");
                __builder.AddAttribute(233, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(234, "\n            ");
            __builder.OpenElement(235, "div");
            __builder.AddAttribute(236, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(237, "div");
            __builder.AddContent(238, "Brains (max ");
            __builder.AddContent(239, Enumerable.Max(_hourBrains));
            __builder.AddContent(240, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(241, "\n                ");
            __builder.OpenElement(242, "div");
            __builder.AddAttribute(243, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourBrains) {
                __builder.OpenElement(244, "div");
                // For example, 40 brain opens in one hour gives 40 * 3 / 60 = 2px.
                __builder.AddAttribute(245, "style", "height: " + ((num * 3.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #f00;");
                __builder.AddAttribute(246, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(247, "\n            ");
            __builder.OpenElement(248, "div");
            __builder.AddAttribute(249, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(250, "div");
            __builder.AddContent(251, "Logins (max ");
            __builder.AddContent(252, Enumerable.Max(_hourLogins));
            __builder.AddContent(253, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(254, "\n                ");
            __builder.OpenElement(255, "div");
            __builder.AddAttribute(256, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourLogins) {
                __builder.OpenElement(257, "div");
                // This factor differs from the minute chart's factor for logins (20 here, 10
                // there), so logins bars are not directly comparable between the two charts. For
                // example, 30 logins in one hour gives 30 * 20 / 60 = 10px.
                __builder.AddAttribute(258, "style", "height: " + ((num * 20.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #888;");
                __builder.AddAttribute(259, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(260, "\n            ");
            __builder.OpenElement(261, "div");
            __builder.AddAttribute(262, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(263, "div");
            __builder.AddContent(264, "External Logins (max ");
            __builder.AddContent(265, Enumerable.Max(_hourExternalLogins));
            __builder.AddContent(266, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(267, "\n                ");
            __builder.OpenElement(268, "div");
            __builder.AddAttribute(269, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourExternalLogins) {
                __builder.OpenElement(270, "div");
                // Same factor as hour logins, so 30 external logins in one hour also gives 10px.
                // On the minute chart this series uses 10, not 20.
                __builder.AddAttribute(271, "style", "height: " + ((num * 20.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #0ea5e9;");
                __builder.AddAttribute(272, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(273, "\n            ");
            __builder.OpenElement(274, "div");
            __builder.AddAttribute(275, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(276, "div");
            __builder.AddContent(277, "New Accounts (max ");
            __builder.AddContent(278, Enumerable.Max(_hourAccounts));
            __builder.AddContent(279, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(280, "\n                ");
            __builder.OpenElement(281, "div");
            __builder.AddAttribute(282, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _hourAccounts) {
                __builder.OpenElement(283, "div");
                // For example, 3 new accounts in one hour gives 3 * 200 / 60 = 10px.
                __builder.AddAttribute(284, "style", "height: " + ((num * 200.0 / 60.0).ToCss()) + "px; width: 8px; background-color: #80f;");
                __builder.AddAttribute(285, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The same guard again. All seven day lists are filled together and are either all empty
        // or all 30 long.
        if (Enumerable.Any(_dayLogins)) {
            // Day section. It has 30 bars of 8px each, so each chart is 240px wide.
            __builder.OpenElement(286, "div");
            // The heading text is fixed. It must agree with the day bucket count and with the
            // 30-day fetch in RefreshAsync.
            __builder.AddMarkupContent(287, "<div class=\"h2 mt-6 mb-1\">Last 30 days:</div>\n\n            ");
            __builder.OpenElement(288, "div");
            __builder.AddAttribute(289, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(290, "div");
            __builder.AddContent(291, "Thts (max ");
            __builder.AddContent(292, Enumerable.Max(_dayThoughts));
            __builder.AddContent(293, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(294, "\n                ");
            __builder.OpenElement(295, "div");
            __builder.AddAttribute(296, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            // Each bar is one 24-hour bucket counted back from the moment of the refresh, not one
            // calendar day.
            foreach (int num in _dayThoughts) {
                __builder.OpenElement(297, "div");
                // 1440 is the number of minutes in a day, so a daily count is drawn on the
                // per-minute scale. For example, 2880 thoughts in one day gives 2880 * 2 / 1440 =
                // 4px.
                __builder.AddAttribute(298, "style", "height: " + ((num * 2.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #2563eb;");
                __builder.AddAttribute(299, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(300, "\n            ");
            __builder.OpenElement(301, "div");
            __builder.AddAttribute(302, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(303, "div");
            __builder.AddContent(304, "Searches (max ");
            __builder.AddContent(305, Enumerable.Max(_daySearches));
            __builder.AddContent(306, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(307, "\n                ");
            __builder.OpenElement(308, "div");
            __builder.AddAttribute(309, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _daySearches) {
                __builder.OpenElement(310, "div");
                // For example, 1440 searches in one day gives 1440 * 5 / 1440 = 5px.
                __builder.AddAttribute(311, "style", "height: " + ((num * 5.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #FACD22;");
                __builder.AddAttribute(312, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(313, "\n            ");
            __builder.OpenElement(314, "div");
            __builder.AddAttribute(315, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(316, "div");
            __builder.AddContent(317, "Edits (max ");
            __builder.AddContent(318, Enumerable.Max(_dayEdits));
            __builder.AddContent(319, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(320, "\n                ");
            __builder.OpenElement(321, "div");
            __builder.AddAttribute(322, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _dayEdits) {
                __builder.OpenElement(323, "div");
                // For example, 288 edits in one day gives 288 * 10 / 1440 = 2px.
                __builder.AddAttribute(324, "style", "height: " + ((num * 10.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #10b981;");
                __builder.AddAttribute(325, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(326, "\n            ");
            __builder.OpenElement(327, "div");
            __builder.AddAttribute(328, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(329, "div");
            __builder.AddContent(330, "Brains (max ");
            __builder.AddContent(331, Enumerable.Max(_dayBrains));
            __builder.AddContent(332, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(333, "\n                ");
            __builder.OpenElement(334, "div");
            __builder.AddAttribute(335, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _dayBrains) {
                __builder.OpenElement(336, "div");
                // For example, 960 brain opens in one day gives 960 * 3 / 1440 = 2px.
                __builder.AddAttribute(337, "style", "height: " + ((num * 3.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #f00;");
                __builder.AddAttribute(338, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(339, "\n            ");
            __builder.OpenElement(340, "div");
            __builder.AddAttribute(341, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(342, "div");
            __builder.AddContent(343, "Logins (max ");
            __builder.AddContent(344, Enumerable.Max(_dayLogins));
            __builder.AddContent(345, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(346, "\n                ");
            __builder.OpenElement(347, "div");
            __builder.AddAttribute(348, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _dayLogins) {
                __builder.OpenElement(349, "div");
                // Day logins use the hour chart's factor of 20. For example, 720 logins in one day
                // gives 720 * 20 / 1440 = 10px.
                __builder.AddAttribute(350, "style", "height: " + ((num * 20.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #888;");
                __builder.AddAttribute(351, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(352, "\n            ");
            __builder.OpenElement(353, "div");
            __builder.AddAttribute(354, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(355, "div");
            __builder.AddContent(356, "External Logins (max ");
            __builder.AddContent(357, Enumerable.Max(_dayExternalLogins));
            __builder.AddContent(358, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(359, "\n                ");
            __builder.OpenElement(360, "div");
            __builder.AddAttribute(361, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _dayExternalLogins) {
                __builder.OpenElement(362, "div");
                // For example, 72 external logins in one day gives 72 * 20 / 1440 = 1px.
                __builder.AddAttribute(363, "style", "height: " + ((num * 20.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #0ea5e9;");
                __builder.AddAttribute(364, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(365, "\n            ");
            __builder.OpenElement(366, "div");
            __builder.AddAttribute(367, "class", "flex flex-col items-start mt-2");
            __builder.OpenElement(368, "div");
            __builder.AddContent(369, "New Accounts (max ");
            __builder.AddContent(370, Enumerable.Max(_dayAccounts));
            __builder.AddContent(371, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(372, "\n                ");
            __builder.OpenElement(373, "div");
            __builder.AddAttribute(374, "class", "flex flex-row items-end border border-vapp-border bg-vapp-surface-1 min-h-[3rem]");
            foreach (int num in _dayAccounts) {
                __builder.OpenElement(375, "div");
                // For example, 72 new accounts in one day gives 72 * 200 / 1440 = 10px.
                __builder.AddAttribute(376, "style", "height: " + ((num * 200.0 / 1440.0).ToCss()) + "px; width: 8px; background-color: #80f;");
                __builder.AddAttribute(377, "title", num);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Closes the chart grid opened before the minute section.
        __builder.CloseElement();
    }

    /// <summary>
    /// Loads everything once when the component starts. Later loads happen only through the Refresh
    /// button.
    /// </summary>
    protected override async Task InitializeAsync() {
        // Awaited, so initialization finishes only after the fetch, every total and all three
        // chart periods have been computed.
        await RefreshAsync();
    }

    /// <summary>
    /// Reloads the whole panel. Clearing first and then rendering blanks the table and hides the
    /// charts while the fetch runs, so stale figures are never shown next to new ones.
    /// </summary>
    private async Task RefreshAsync() {
        // Clearing comes before the new data is fetched because every list is appended to, never
        // replaced.
        ClearData();
        // StateHasChanged queues a render rather than rendering on the spot. The emptied panel can
        // therefore appear at the first await below, which is the fetch.
        StateHasChanged();

        // Taken once so the totals and every chart bucket share one end point. Reading the clock
        // per window would let the windows drift apart during the awaits.
        DateTime now = DateTime.UtcNow;
        // load the last 30 days of data upfront so we don't do repeated queries for the same info
        List<Activity> list = await ActivityLogger.GetActivitiesAsync(ActivityType.Undefined, now - TimeSpan.FromDays(30), now, null, null);
        // Everything below counts from this list, so it must be set before any summary or bucket
        // is computed.
        activitiesCache = list;
        // Each name is the text of the table's first column, and timeSpan is how far back from now
        // its total reaches. All six spans, up to 7 days, lie inside the 30 days already fetched.
        ActivitySummary activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromHours(1.0),
            name = "1 hour"
        };
        _activtySummaries.Add(activitySummary);
        activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromHours(6.0),
            name = "6 hours"
        };
        _activtySummaries.Add(activitySummary);
        activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromHours(12.0),
            name = "12 hours"
        };
        _activtySummaries.Add(activitySummary);
        activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromDays(1.0),
            name = "1 day"
        };
        _activtySummaries.Add(activitySummary);
        activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromDays(2.0),
            name = "2 days"
        };
        _activtySummaries.Add(activitySummary);
        activitySummary = new ActivitySummary {
            timeSpan = TimeSpan.FromDays(7.0),
            name = "7 days"
        };
        _activtySummaries.Add(activitySummary);
        // Rendering after each total lets rows fill in one at a time as their counts arrive.
        foreach (ActivitySummary activtySummary in _activtySummaries) {
            // Each row's start is now minus its span. For example, the 1 hour row counts from now
            // − 1h, and the 7 days row from now − 7d, both up to the shared now. Rows are counted
            // one after another, awaiting each before the next starts.
            activtySummary.counts = await ActivityLogger.GetCountsSinceAsync(now - activtySummary.timeSpan, activitiesCache);
            // Rows still waiting for their counts are rendered too, because all six were added
            // before this loop began.
            StateHasChanged();
        }
        // The position in this array must match the position in list1, list2 and list3.
        // CountActivityTypesAndAdd pairs the type at index j with the list at index j. For
        // example, index 1 is Account, which goes to the Accounts lists.
        ActivityType[] activityTypes = new ActivityType[7] {
            ActivityType.ThoughtActivated,
            ActivityType.AccountCreated,
            ActivityType.Searched,
            ActivityType.ThoughtEdited,
            ActivityType.BrainOpened,
            ActivityType.UserLogin,
            ActivityType.ExternalLogin
        };
        // The minute lists, in the same type order as activityTypes. These are the field instances
        // themselves, so appending through list1 fills what BuildRenderTree reads.
        List<List<int>> list1 = new List<List<int>>
        {
            _minuteThoughts,
            _minuteAccounts,
            _minuteSearches,
            _minuteEdits,
            _minuteBrains,
            _minuteLogins,
            _minuteExternalLogins
        };
        // The hour lists, in the same order as list1 and activityTypes.
        List<List<int>> list2 = new List<List<int>>
        {
            _hourThoughts,
            _hourAccounts,
            _hourSearches,
            _hourEdits,
            _hourBrains,
            _hourLogins,
            _hourExternalLogins
        };
        // The day lists, in the same order as list1 and activityTypes.
        List<List<int>> list3 = new List<List<int>>
        {
            _dayThoughts,
            _dayAccounts,
            _daySearches,
            _dayEdits,
            _dayBrains,
            _dayLogins,
            _dayExternalLogins
        };
        // 60 one-minute buckets, 24 one-hour buckets and 30 one-day buckets. The day range equals
        // the fetched 30 days, so it is the longest span the cache can serve.
        CountActivityTypesAndAdd(60, TimeSpan.FromMinutes, activityTypes, list1, now);
        // TimeSpan.FromHours is passed as the bucket-size function. With 24, the first bucket
        // spans 24 to 23 hours ago and the last spans the final hour up to now.
        CountActivityTypesAndAdd(24, TimeSpan.FromHours, activityTypes, list2, now);
        // With 30 and TimeSpan.FromDays, the oldest bucket starts at now minus 30 days, the start
        // of the fetch. No StateHasChanged follows these synchronous calls inside RefreshAsync, so
        // the charts show only at the next render after it returns.
        CountActivityTypesAndAdd(30, TimeSpan.FromDays, activityTypes, list3, now);
    }

    /// <summary>
    /// Appends one count per type per bucket, oldest bucket first. Bucket i covers from now - f(i)
    /// to now - f(i - 1). With minutes and a countdown of 60, the first bucket spans from 60 to 59
    /// minutes ago and the last from 1 minute ago to now. Each list in lists gains exactly
    /// countDownFrom entries. lists must have at least as many entries as activityTypes, in the
    /// same order. The lists are appended to, not replaced, so ClearData must run first or the
    /// charts double up.
    /// </summary>
    private void CountActivityTypesAndAdd(int countDownFrom, Func<double, TimeSpan> timeSpanFunction, ActivityType[] activityTypes, List<List<int>> lists, DateTime now) {
        // Counting down means the oldest bucket is appended first. The loop stops before i reaches
        // 0, so the last bucket ends at now − f(0), which is now itself.
        for (int i = countDownFrom; i > 0; i--) {
            // All types are counted for one bucket before the next bucket starts. This is what
            // keeps the seven lists of a period the same length at every step.
            for (int j = 0; j < activityTypes.Length; j++) {
                // Counts come from the in-memory cache, so this loop makes no further fetches. For
                // the day charts that is 30 × 7 = 210 counts.
                int value = ActivityLogger.CountActivities(activitiesCache, activityTypes[j], now - timeSpanFunction(i), now - timeSpanFunction(i - 1));
                // lists[j] receives the count for activityTypes[j]. For example, with minutes, i =
                // 60 and j = 1, the new-accounts count for 60 to 59 minutes ago becomes
                // _minuteAccounts[0].
                lists[j].Add(value);
            }
        }
    }

    /// <summary>
    /// Empties the lists in place rather than replacing them. RefreshAsync gathers these same
    /// instances into list1, list2 and list3 and fills them there.
    /// </summary>
    private void ClearData() {
        // Emptying the row list makes the table body render with no rows and lets RefreshAsync add
        // a fresh set of six.
        _activtySummaries.Clear();
        // Every chart list must be cleared here. One left out would keep its old entries and grow
        // longer than its siblings, while the Any check on each period's logins list would not
        // show that.
        _minuteThoughts.Clear();
        _minuteAccounts.Clear();
        _minuteSearches.Clear();
        _minuteEdits.Clear();
        _minuteBrains.Clear();
        _minuteLogins.Clear();
        _minuteExternalLogins.Clear();
        _hourThoughts.Clear();
        _hourAccounts.Clear();
        _hourSearches.Clear();
        _hourEdits.Clear();
        _hourBrains.Clear();
        _hourLogins.Clear();
        _hourExternalLogins.Clear();
        _dayThoughts.Clear();
        _dayAccounts.Clear();
        _daySearches.Clear();
        _dayEdits.Clear();
        _dayBrains.Clear();
        _dayLogins.Clear();
        _dayExternalLogins.Clear();
    }

    /// <summary>
    /// One table row: a label, how far back from now its total reaches, and the counts for that
    /// span. counts stays unset until RefreshAsync fills it.
    /// </summary>
    private class ActivitySummary {
        /// <summary>
        /// Label shown in the table's first column.
        /// </summary>
        public string name;
        /// <summary>
        /// How far back from the shared now this row's total reaches. RefreshAsync subtracts it
        /// from now to get the start passed to GetCountsSinceAsync.
        /// </summary>
        public TimeSpan timeSpan;
        /// <summary>
        /// Set from GetCountsSinceAsync and read field by field by BuildRenderTree, one table cell
        /// per field.
        /// </summary>
        public IActivityLogger.ActivityCounts counts;
    }
}
