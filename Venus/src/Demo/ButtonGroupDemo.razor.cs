/*
 * Renders a demo page that shows ButtonGroup in several layouts, filled with CompactButton
 * children and, in the last section, with CommandButton children driven by command objects.
 * BuildRenderTree writes the whole page into the render tree by hand. Every button's click ends in
 * HandleClick, which stores the action name and the local time in _lastAction and asks for a
 * re-render, so the "Last action" line updates. The selected-state section also writes
 * _selectedView before calling HandleClick, so the highlighted button follows the last click in
 * that group. Initialize creates the three command objects; the command fields stay null until it
 * runs, and BuildRenderTree passes them on as they stand.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;

namespace Venus.Demo
{
    /// <summary>
    /// Builds its markup in BuildRenderTree rather than from Razor markup. Its only mutable state
    /// is _lastAction and _selectedView, and both are read each time the tree is rebuilt.
    /// </summary>
    public class ButtonGroupDemo : VenusComponentBase
    {
        /// <summary>
        /// Starts as "None", so the page reads "Last action: None" until the first click. Only
        /// HandleClick writes it.
        /// </summary>
        private string _lastAction = "None";
        /// <summary>
        /// Holds "list", "grid" or "card", set by the three selected-state click handlers. It
        /// starts at "grid", so Grid View is the one marked selected on first render. Any other
        /// value would leave all three buttons unselected, because each IsSelected is a plain
        /// equality test against one of those strings.
        /// </summary>
        private string _selectedView = "grid";

        #region Command Classes

        /// <summary>
        /// A CommandBase whose title, icon and click behavior come from constructor arguments. The
        /// three subclasses only fix the title and icon strings and pass the action through.
        /// </summary>
        private class DemoCommand : CommandBase
        {
            private readonly string _title;
            private readonly string _icon;
            /// <summary>
            /// Stays null if the caller passed null; Execute tolerates that.
            /// </summary>
            private readonly Action _action;

            /// <summary>
            /// Runs once, before the first DemoCommand or subclass instance is constructed, and
            /// fills the inherited Ids table with one key per concrete subclass type. Because the
            /// keys are the subclass types and not DemoCommand itself, each of Cut, Copy and Paste
            /// gets its own id string. A new subclass needs its own line here to get an entry.
            /// </summary>
            static DemoCommand()
            {
                Ids[typeof(CutDemoCommand)] = "cut";
                Ids[typeof(CopyDemoCommand)] = "copy";
                Ids[typeof(PasteDemoCommand)] = "paste";
            }

            /// <summary>
            /// Passes null to the CommandBase constructor and keeps the three arguments unchanged.
            /// The subclasses supply the title and icon; Initialize supplies the action.
            /// </summary>
            public DemoCommand(string title, string icon, Action action)
                : base(null)
            {
                _title = title;
                _icon = icon;
                _action = action;
            }

            /// <summary>
            /// Runs the stored action if there is one. With a null action, the command does nothing
            /// and raises no error.
            /// </summary>
            protected override void Execute()
            {
                _action?.Invoke();
            }

            public override string Title() => _title;
            public override string FAIcon() => _icon;
            /// <summary>
            /// Returns true for every instance, whatever its action, so these demo commands never
            /// report themselves unavailable.
            /// </summary>
            public override bool CanExecute() => true;
        }

        /// <summary>
        /// Exists as a separate type so that the static constructor can give it its own entry in
        /// Ids. Copy and Paste below follow the same pattern.
        /// </summary>
        private class CutDemoCommand : DemoCommand
        {
            public CutDemoCommand(Action action) : base("Cut", "scissors", action) { }
        }

        private class CopyDemoCommand : DemoCommand
        {
            public CopyDemoCommand(Action action) : base("Copy", "copy", action) { }
        }

        private class PasteDemoCommand : DemoCommand
        {
            public PasteDemoCommand(Action action) : base("Paste", "paste", action) { }
        }

        /// <summary>
        /// Assigned only in Initialize and handed to the CommandButton entries in the last section.
        /// Each holds a command whose action calls HandleClick.
        /// </summary>
        private CommandBase _cutCommand;
        private CommandBase _copyCommand;
        private CommandBase _pasteCommand;

        /// <summary>
        /// Each lambda captures this, so running a command calls HandleClick on this page. The
        /// names "Cut", "Copy" and "Paste" are the same ones the plain Cut, Copy and Paste buttons
        /// report. The "Last action" line therefore does not show which of the two rows was
        /// clicked.
        /// </summary>
        protected override void Initialize()
        {
            _cutCommand = new CutDemoCommand(() => HandleClick("Cut"));
            _copyCommand = new CopyDemoCommand(() => HandleClick("Copy"));
            _pasteCommand = new PasteDemoCommand(() => HandleClick("Paste"));
        }

        #endregion

        /// <summary>
        /// Every builder call takes a literal sequence number that rises in source order. Blazor's
        /// diff matches frames between renders by these numbers, so each call site must keep a
        /// fixed, unique number and must never compute it at run time. Close calls take no number.
        /// The lambdas write into the child ButtonGroup's builder but continue the same numbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // AddMarkupContent inserts its string as raw HTML without encoding. Here it only
            // carries fixed headings and whitespace.
            builder.AddMarkupContent(0, "<div class=\"h2 py-6\">ButtonGroup</div>\n\n");

            // Basic button group
            builder.AddMarkupContent(1, "<div class=\"h4 pb-2\">Basic Button Group</div>\n\n");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "mb-4");
            // ButtonGroup receives its buttons through ChildContent. The cast lambda is a
            // RenderFragment that runs when ButtonGroup renders it, writing into the parameter
            // group rather than builder.
            builder.OpenComponent<ButtonGroup>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(6);
                group.AddComponentParameter(7, "FAIcon", "bold");
                group.AddComponentParameter(8, "Label", "Bold");
                group.AddComponentParameter(9, "ShowLabel", false);
                group.AddComponentParameter(10, "ShowOutline", false);
                // The callback is created with this component as its receiver, and the lambda
                // captures the action name that HandleClick records.
                group.AddComponentParameter(11, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Bold")));
                group.CloseComponent();
                group.AddMarkupContent(12, "\n\t    ");
                group.OpenComponent<CompactButton>(13);
                group.AddComponentParameter(14, "FAIcon", "italic");
                group.AddComponentParameter(15, "Label", "Italic");
                group.AddComponentParameter(16, "ShowLabel", false);
                group.AddComponentParameter(17, "ShowOutline", false);
                group.AddComponentParameter(18, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Italic")));
                group.CloseComponent();
                group.AddMarkupContent(19, "\n\t    ");
                group.OpenComponent<CompactButton>(20);
                group.AddComponentParameter(21, "FAIcon", "underline");
                group.AddComponentParameter(22, "Label", "Underline");
                group.AddComponentParameter(23, "ShowLabel", false);
                group.AddComponentParameter(24, "ShowOutline", false);
                group.AddComponentParameter(25, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Underline")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n\n");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "text-sm text-vapp-text-secondary mb-6");
            builder.AddMarkupContent(29, "\n    Last action: ");
            // AddContent writes _lastAction as a text frame, so it is encoded rather than parsed
            // as markup. The value is read at render time, which shows whatever the last
            // HandleClick stored.
            builder.AddContent(30, _lastAction);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n\n");

            // Button group with labels
            builder.AddMarkupContent(32, "<div class=\"h4 pb-2\">Button Group with Labels</div>\n\n");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "mb-4");
            builder.OpenComponent<ButtonGroup>(35);
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(group =>
            {
                // Unlike the first group, these buttons pass no ShowLabel, so CompactButton's own
                // default applies to that parameter.
                group.OpenComponent<CompactButton>(37);
                group.AddComponentParameter(38, "FAIcon", "align-left");
                group.AddComponentParameter(39, "Label", "Left");
                group.AddComponentParameter(40, "ShowOutline", false);
                group.AddComponentParameter(41, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Align Left")));
                group.CloseComponent();
                group.AddMarkupContent(42, "\n        ");
                group.OpenComponent<CompactButton>(43);
                group.AddComponentParameter(44, "FAIcon", "align-center");
                group.AddComponentParameter(45, "Label", "Center");
                group.AddComponentParameter(46, "ShowOutline", false);
                group.AddComponentParameter(47, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Align Center")));
                group.CloseComponent();
                group.AddMarkupContent(48, "\n        ");
                group.OpenComponent<CompactButton>(49);
                group.AddComponentParameter(50, "FAIcon", "align-right");
                group.AddComponentParameter(51, "Label", "Right");
                group.AddComponentParameter(52, "ShowOutline", false);
                group.AddComponentParameter(53, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Align Right")));
                group.CloseComponent();
                group.AddMarkupContent(54, "\n        ");
                group.OpenComponent<CompactButton>(55);
                group.AddComponentParameter(56, "FAIcon", "align-justify");
                group.AddComponentParameter(57, "Label", "Justify");
                group.AddComponentParameter(58, "ShowOutline", false);
                group.AddComponentParameter(59, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Align Justify")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n\n");

            // Multiple button groups
            builder.AddMarkupContent(61, "<div class=\"h4 pb-2\">Multiple Button Groups</div>\n\n");
            // Holds three separate ButtonGroup components inside one div rather than one group.
            // The AddMarkupContent calls between them only add whitespace.
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "flex gap-2 mb-4");
            builder.OpenComponent<ButtonGroup>(64);
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(66);
                group.AddComponentParameter(67, "FAIcon", "undo");
                group.AddComponentParameter(68, "Label", "Undo");
                group.AddComponentParameter(69, "ShowLabel", false);
                group.AddComponentParameter(70, "ShowOutline", false);
                group.AddComponentParameter(71, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Undo")));
                group.CloseComponent();
                group.AddMarkupContent(72, "\n        ");
                group.OpenComponent<CompactButton>(73);
                group.AddComponentParameter(74, "FAIcon", "redo");
                group.AddComponentParameter(75, "Label", "Redo");
                group.AddComponentParameter(76, "ShowLabel", false);
                group.AddComponentParameter(77, "ShowOutline", false);
                group.AddComponentParameter(78, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Redo")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(79, "\n    \n    ");
            builder.OpenComponent<ButtonGroup>(80);
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(group =>
            {
                // These Cut, Copy and Paste buttons report the same names as the command buttons
                // in the last section.
                group.OpenComponent<CompactButton>(82);
                group.AddComponentParameter(83, "FAIcon", "cut");
                group.AddComponentParameter(84, "Label", "Cut");
                group.AddComponentParameter(85, "ShowLabel", false);
                group.AddComponentParameter(86, "ShowOutline", false);
                group.AddComponentParameter(87, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Cut")));
                group.CloseComponent();
                group.AddMarkupContent(88, "\n        ");
                group.OpenComponent<CompactButton>(89);
                group.AddComponentParameter(90, "FAIcon", "copy");
                group.AddComponentParameter(91, "Label", "Copy");
                group.AddComponentParameter(92, "ShowLabel", false);
                group.AddComponentParameter(93, "ShowOutline", false);
                group.AddComponentParameter(94, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Copy")));
                group.CloseComponent();
                group.AddMarkupContent(95, "\n        ");
                group.OpenComponent<CompactButton>(96);
                group.AddComponentParameter(97, "FAIcon", "paste");
                group.AddComponentParameter(98, "Label", "Paste");
                group.AddComponentParameter(99, "ShowLabel", false);
                group.AddComponentParameter(100, "ShowOutline", false);
                group.AddComponentParameter(101, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Paste")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(102, "\n    \n    ");
            builder.OpenComponent<ButtonGroup>(103);
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(group =>
            {
                // Still wrapped in a ButtonGroup, even though this group has only one button.
                group.OpenComponent<CompactButton>(105);
                group.AddComponentParameter(106, "FAIcon", "trash");
                group.AddComponentParameter(107, "Label", "Delete");
                group.AddComponentParameter(108, "ShowLabel", false);
                group.AddComponentParameter(109, "ShowOutline", false);
                group.AddComponentParameter(110, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Delete")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n\n");

            // Button group with selected state
            builder.AddMarkupContent(112, "<div class=\"h4 pb-2\">Button Group with Selected State</div>\n\n");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "mb-4");
            builder.OpenComponent<ButtonGroup>(115);
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(117);
                group.AddComponentParameter(118, "FAIcon", "list");
                group.AddComponentParameter(119, "Label", "List View");
                group.AddComponentParameter(120, "ShowLabel", false);
                group.AddComponentParameter(121, "ShowOutline", false);
                // Computed when this fragment runs, so it reflects _selectedView as it stands at
                // that render. With one of the three expected values, exactly one button in this
                // group is selected.
                group.AddComponentParameter(122, "IsSelected", _selectedView == "list");
                // Sets _selectedView before calling HandleClick. The re-render HandleClick
                // requests then sees the new value and moves the selection. Reversing the two
                // lines would still store the value, but that request would run before the field
                // changed.
                group.AddComponentParameter(123, "OnClickCallback", EventCallback.Factory.Create(this, () =>
                {
                    _selectedView = "list";
                    HandleClick("List View");
                }));
                group.CloseComponent();
                group.AddMarkupContent(124, "\n        ");
                group.OpenComponent<CompactButton>(125);
                group.AddComponentParameter(126, "FAIcon", "grip");
                group.AddComponentParameter(127, "Label", "Grid View");
                group.AddComponentParameter(128, "ShowLabel", false);
                group.AddComponentParameter(129, "ShowOutline", false);
                group.AddComponentParameter(130, "IsSelected", _selectedView == "grid");
                group.AddComponentParameter(131, "OnClickCallback", EventCallback.Factory.Create(this, () =>
                {
                    _selectedView = "grid";
                    HandleClick("Grid View");
                }));
                group.CloseComponent();
                group.AddMarkupContent(132, "\n        ");
                group.OpenComponent<CompactButton>(133);
                group.AddComponentParameter(134, "FAIcon", "table-cells-large");
                group.AddComponentParameter(135, "Label", "Card View");
                group.AddComponentParameter(136, "ShowLabel", false);
                group.AddComponentParameter(137, "ShowOutline", false);
                group.AddComponentParameter(138, "IsSelected", _selectedView == "card");
                group.AddComponentParameter(139, "OnClickCallback", EventCallback.Factory.Create(this, () =>
                {
                    _selectedView = "card";
                    HandleClick("Card View");
                }));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n\n");

            // Custom styled button group
            builder.AddMarkupContent(141, "<div class=\"h4 pb-2\">Custom Styled Button Group</div>\n\n");
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "mb-4");
            builder.OpenComponent<ButtonGroup>(144);
            // These three values are class-name strings passed straight to ButtonGroup as
            // parameters.
            builder.AddComponentParameter(145, "BorderColor", "border-vapp-accent-primary");
            builder.AddComponentParameter(146, "DividerColor", "divide-vapp-accent-primary");
            builder.AddComponentParameter(147, "BackgroundColor", "bg-vapp-surface-3");
            builder.AddAttribute(148, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(149);
                group.AddComponentParameter(150, "FAIcon", "play");
                group.AddComponentParameter(151, "Label", "Play");
                group.AddComponentParameter(152, "ShowOutline", false);
                // Each button in this group gets its own text color class string.
                group.AddComponentParameter(153, "TextColorClasses", "text-vapp-text-primary-deepgreen");
                group.AddComponentParameter(154, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Play")));
                group.CloseComponent();
                group.AddMarkupContent(155, "\n        ");
                group.OpenComponent<CompactButton>(156);
                group.AddComponentParameter(157, "FAIcon", "pause");
                group.AddComponentParameter(158, "Label", "Pause");
                group.AddComponentParameter(159, "ShowOutline", false);
                group.AddComponentParameter(160, "TextColorClasses", "text-vapp-text-primary-yellow");
                group.AddComponentParameter(161, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Pause")));
                group.CloseComponent();
                group.AddMarkupContent(162, "\n        ");
                group.OpenComponent<CompactButton>(163);
                group.AddComponentParameter(164, "FAIcon", "stop");
                group.AddComponentParameter(165, "Label", "Stop");
                group.AddComponentParameter(166, "ShowOutline", false);
                group.AddComponentParameter(167, "TextColorClasses", "text-vapp-text-primary-warning");
                group.AddComponentParameter(168, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Stop")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n\n");

            // Button group without dividers
            builder.AddMarkupContent(170, "<div class=\"h4 pb-2\">Button Group without Dividers</div>\n\n");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "mb-4");
            builder.OpenComponent<ButtonGroup>(173);
            // Turns off dividers for this group only; the other groups pass no ShowDividers.
            builder.AddComponentParameter(174, "ShowDividers", false);
            builder.AddAttribute(175, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(176);
                group.AddComponentParameter(177, "FAIcon", "chevron-left");
                group.AddComponentParameter(178, "Label", "Previous");
                group.AddComponentParameter(179, "ShowLabel", false);
                group.AddComponentParameter(180, "ShowOutline", false);
                group.AddComponentParameter(181, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Previous")));
                group.CloseComponent();
                group.AddMarkupContent(182, "\n        ");
                // Plain markup placed between the two buttons inside ChildContent. The page text
                // is fixed: Previous and Next only call HandleClick and change no page number.
                group.AddMarkupContent(183, "<span class=\"text-vapp-text-primary\">Page 1 of 5</span>\n        ");
                group.OpenComponent<CompactButton>(184);
                group.AddComponentParameter(185, "FAIcon", "chevron-right");
                group.AddComponentParameter(186, "Label", "Next");
                group.AddComponentParameter(187, "ShowLabel", false);
                group.AddComponentParameter(188, "ShowOutline", false);
                group.AddComponentParameter(189, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Next")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n\n");

            // Vertical button groups
            builder.AddMarkupContent(191, "<div class=\"h4 pb-2\">Vertical Button Group</div>\n\n");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "flex gap-4 mb-4");
            builder.OpenElement(194, "div");
            builder.AddMarkupContent(195, "<div class=\"text-sm text-vapp-text-secondary mb-2\">Navigation:</div>\n        ");
            builder.OpenComponent<ButtonGroup>(196);
            // Vertical is set on each of the two groups in this section separately.
            builder.AddComponentParameter(197, "Vertical", true);
            builder.AddAttribute(198, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<CompactButton>(199);
                group.AddComponentParameter(200, "FAIcon", "house");
                group.AddComponentParameter(201, "Label", "Home");
                // Passes ShowLabel true explicitly, where the other icon-only groups pass false.
                group.AddComponentParameter(202, "ShowLabel", true);
                group.AddComponentParameter(203, "ShowOutline", false);
                group.AddComponentParameter(204, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Home")));
                group.CloseComponent();
                group.AddMarkupContent(205, "\n            ");
                group.OpenComponent<CompactButton>(206);
                group.AddComponentParameter(207, "FAIcon", "user");
                group.AddComponentParameter(208, "Label", "Profile");
                group.AddComponentParameter(209, "ShowLabel", true);
                group.AddComponentParameter(210, "ShowOutline", false);
                group.AddComponentParameter(211, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Profile")));
                group.CloseComponent();
                group.AddMarkupContent(212, "\n            ");
                group.OpenComponent<CompactButton>(213);
                group.AddComponentParameter(214, "FAIcon", "gear");
                group.AddComponentParameter(215, "Label", "Settings");
                group.AddComponentParameter(216, "ShowLabel", true);
                group.AddComponentParameter(217, "ShowOutline", false);
                group.AddComponentParameter(218, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Settings")));
                group.CloseComponent();
                group.AddMarkupContent(219, "\n            ");
                group.OpenComponent<CompactButton>(220);
                group.AddComponentParameter(221, "FAIcon", "right-from-bracket");
                group.AddComponentParameter(222, "Label", "Logout");
                group.AddComponentParameter(223, "ShowLabel", true);
                group.AddComponentParameter(224, "ShowOutline", false);
                group.AddComponentParameter(225, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Logout")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n    \n    ");
            builder.OpenElement(227, "div");
            builder.AddMarkupContent(228, "<div class=\"text-sm text-vapp-text-secondary mb-2\">View options:</div>\n        ");
            builder.OpenComponent<ButtonGroup>(229);
            builder.AddComponentParameter(230, "Vertical", true);
            builder.AddAttribute(231, "ChildContent", (RenderFragment)(group =>
            {
                // Reports the same "List View", "Grid View" and "Card View" names as the
                // selected-state group. It passes no IsSelected and never writes _selectedView, so
                // clicks here update only the "Last action" line.
                group.OpenComponent<CompactButton>(232);
                group.AddComponentParameter(233, "FAIcon", "list");
                group.AddComponentParameter(234, "Label", "List");
                group.AddComponentParameter(235, "ShowLabel", false);
                group.AddComponentParameter(236, "ShowOutline", false);
                group.AddComponentParameter(237, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("List View")));
                group.CloseComponent();
                group.AddMarkupContent(238, "\n            ");
                group.OpenComponent<CompactButton>(239);
                group.AddComponentParameter(240, "FAIcon", "grip");
                group.AddComponentParameter(241, "Label", "Grid");
                group.AddComponentParameter(242, "ShowLabel", false);
                group.AddComponentParameter(243, "ShowOutline", false);
                group.AddComponentParameter(244, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Grid View")));
                group.CloseComponent();
                group.AddMarkupContent(245, "\n            ");
                group.OpenComponent<CompactButton>(246);
                group.AddComponentParameter(247, "FAIcon", "table-cells-large");
                group.AddComponentParameter(248, "Label", "Cards");
                group.AddComponentParameter(249, "ShowLabel", false);
                group.AddComponentParameter(250, "ShowOutline", false);
                group.AddComponentParameter(251, "OnClickCallback", EventCallback.Factory.Create(this, () => HandleClick("Card View")));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            // The first CloseElement closes the "View options" div and the second closes the flex
            // container that holds both vertical groups.
            builder.CloseElement();
            builder.AddMarkupContent(252, "\n\n");
            builder.AddMarkupContent(253, "<div class=\"text-sm text-vapp-text-secondary mb-6\">\n    Use Vertical=\"true\" to create vertical button groups, perfect for sidebars and navigation menus\n</div>\n\n");

            // Button group with command buttons
            builder.AddMarkupContent(254, "<div class=\"h4 pb-2\">Button Group with CommandButton</div>\n\n");
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "mb-4");
            builder.OpenComponent<ButtonGroup>(257);
            builder.AddAttribute(258, "ChildContent", (RenderFragment)(group =>
            {
                // CommandButton receives only Command and ShowOutline, with no label, icon or
                // click callback of its own. Its click behavior reaches HandleClick only through
                // the command's stored action.
                group.OpenComponent<CommandButton>(259);
                // Passes the field's current value, which is null if Initialize has not yet run.
                group.AddComponentParameter(260, "Command", _cutCommand);
                group.AddComponentParameter(261, "ShowOutline", false);
                group.CloseComponent();
                group.AddMarkupContent(262, "\n        ");
                group.OpenComponent<CommandButton>(263);
                group.AddComponentParameter(264, "Command", _copyCommand);
                group.AddComponentParameter(265, "ShowOutline", false);
                group.CloseComponent();
                group.AddMarkupContent(266, "\n        ");
                group.OpenComponent<CommandButton>(267);
                group.AddComponentParameter(268, "Command", _pasteCommand);
                group.AddComponentParameter(269, "ShowOutline", false);
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(270, "\n\n");
            builder.AddMarkupContent(271, "<div class=\"text-sm text-vapp-text-secondary\">\n    ButtonGroup works seamlessly with CommandButton for command-driven UI patterns\n</div>");
        }

        /// <summary>
        /// Shared sink for every button and command on the page. It accepts any string and only
        /// records it.
        /// </summary>
        private void HandleClick(string action)
        {
            // DateTime.Now gives local time, and HH:mm:ss formats it as 24-hour clock time. For
            // example, a Bold click at 1:07:05 pm stores "Bold clicked at 13:07:05". Each call
            // replaces the previous text, so only the latest action is kept.
            _lastAction = $"{action} clicked at {DateTime.Now:HH:mm:ss}";
            // Asks for a re-render so the new _lastAction, and any _selectedView change made just
            // before, shows up. The command objects call in through their stored Action rather
            // than through an EventCallback created on this component, so this call is what
            // refreshes the page for them.
            StateHasChanged();
        }
    }
}
