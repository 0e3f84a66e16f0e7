/*
 * Renders the relations of the active thought in NavState.Graph as up to three bordered boxes:
 * parents, each followed by its siblings, then jumps, then children. Each box is gated by its Show
 * flag and appears when it has entries or when ShowAddControl is set. Before each render
 * OnParametersSetAsync loads the active thought's siblings from NavState, and GetSiblings narrows
 * that list per parent using the graph's Child links. Every related thought is drawn as a
 * ThoughtControl, and IsEditing switches each entry between being clickable and opening the edit
 * menu. The add buttons start linking through the cascading interaction context with the matching
 * LinkRelation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus.Helpers;
using VulcanShared.Pages.BrainView;

#pragma warning disable CS8618 // Injected or parameter provided in Blazor

namespace VulcanShared.Controls
{
    /// <summary>
    /// Takes all its data from NavState: Graph and ThoughtId are read from it on every render, so
    /// NavState must be set before the first render.
    /// </summary>
    public class RelatedThoughtsControl : ComponentBase
    {
        #region Private Methods

        /// <summary>
        /// Runs on each parameter update. Blazor renders once the task yields and again when it
        /// completes, so the sibling groups can appear one pass after the rest of the boxes.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Fetches the siblings of the active thought, the active one included, for all parents
            // at once; GetSiblings later picks out each parent's share.
            _siblings = await NavState.GetSiblingsIncludingActiveThoughtAsync();
        }

        /// <summary>
        /// Render.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Outer column that holds the parents, jumps and children boxes in that order; it is
            // closed at the very end.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "flex flex-col md:gap-2");

            // Parents
            if (ShowParents)
            {
                // The parents box appears when there are parents or when the add button is wanted.
                // With neither, the whole parent block is skipped, including the mobile divider
                // before jumps.
                if (Graph.Parents.Count > 0 || ShowAddControl)
                {
                    __builder.OpenElement(2, "div");
                    __builder.AddAttribute(3, "class", "p-1 md:p-2 rounded border border-transparent md:border-vapp-border-subtle bg-vapp-surface-1");

                    // Add link
                    if (ShowAddControl)
                    {
                        __builder.OpenElement(4, "div");
                        __builder.AddAttribute(5, "class", "btn-quiet text-sm mb-4");
                        // Wraps the async lambda in an EventCallback bound to this component, so
                        // Blazor re-renders the component after the linking call finishes.
                        __builder.AddAttribute<MouseEventArgs>(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>((async () =>
                        {
                            // Starts a Parent link from the active thought through the cascading
                            // interaction context.
                            await InteractionContext.StartLinkingAsync(ThoughtId, LinkRelation.Parent, null, null);
                        }))));
                        __builder.AddMarkupContent(7, "<i class=\"fas fa-plus pr-2\"></i>");
                        __builder.AddContent(8, Localizer["RelatedThoughtsControl.AddParent"]);
                        __builder.CloseElement();
                    }

                    // No parents summary
                    if (Graph.Parents.Count == 0)
                    {
                        // Only reached when ShowAddControl is set, because the outer check needs
                        // either parents or the add button. The localized summary wraps the active
                        // thought's name in italics.
                        __builder.OpenElement(9, "div");
                        __builder.AddAttribute(10, "class", "text-sm text-vapp-text-primary");
                        __builder.AddContent(11, Localizer["RelatedThoughtsControl.ParentsPlexDisplaySummary"]);
                        __builder.OpenElement(12, "i");
                        // Uses the active thought's CleanedUpName rather than the NavState display
                        // name that the list entries use.
                        __builder.AddContent(13, Graph.ActiveThought.CleanedUpName);
                        __builder.CloseElement();
                        // The same key is read again with the argument 1, and that text is placed
                        // after the italic name.
                        __builder.AddContent(14, Localizer["RelatedThoughtsControl.ParentsPlexDisplaySummary", 1]);
                        __builder.CloseElement();
                    }

                    // Parents, main thought, and siblings
                    for (var i = 0; i < Graph.Parents.Count; i++)
                    {
                        // Each parent is followed by its own sibling group, so a thought that
                        // shares several parents can appear in more than one group.
                        var tht = Graph.Parents[i];

                        __builder.OpenComponent<ThoughtControl>(15);
                        __builder.AddComponentParameter(16, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(tht));
                        // Display names come from NavState by thought id rather than from the
                        // Thought itself, for every entry in all three lists.
                        __builder.AddComponentParameter(17, "DisplayName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(NavState.DisplayNameForThoughtId(tht.Id)));
                        __builder.AddComponentParameter(18, "LinkRelation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<LinkRelation>(LinkRelation.Parent));
                        __builder.AddComponentParameter(19, "AddPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        // IsClickable and ShowRelatedThoughtEditMenuOnClick are always opposite.
                        // Outside editing the entry is clickable; while editing, a click is set to
                        // open the related-thought edit menu.
                        __builder.AddComponentParameter(20, "IsClickable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!IsEditing));
                        __builder.AddComponentParameter(21, "ShowRelatedThoughtEditMenuOnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsEditing));
                        __builder.AddComponentParameter(22, "ForceBrainPageReloadAsync", ForceBrainPageReloadAsync);
                        __builder.CloseComponent();

                        // Example: with _siblings [A, B, C] and Child links from this parent to A
                        // and C only, this yields [A, C] in that order.
                        var siblings = GetSiblings(tht);

                        // Siblings appear only when ShowSiblings is on and this parent has at
                        // least one; the group is indented by SiblingPadding.
                        if (ShowSiblings && siblings.Count > 0)
                        {
                            __builder.OpenElement(23, "div");
                            __builder.AddAttribute(24, "class", "text-sm " + SiblingPadding);

                            foreach (var tht2 in siblings)
                            {
                                // The active thought appears among its own siblings. It is drawn
                                // bold and not clickable, and it gets no reload callback.
                                if (tht2.Id == ThoughtId)
                                {
                                    __builder.OpenElement(25, "div");
                                    __builder.AddAttribute(26, "class", "font-bold");
                                    __builder.OpenComponent<ThoughtControl>(27);
                                    __builder.AddComponentParameter(28, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(tht2));
                                    __builder.AddComponentParameter(29, "DisplayName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(NavState.DisplayNameForThoughtId(tht2.Id)));
                                    __builder.AddComponentParameter(30, "LinkRelation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<LinkRelation>(LinkRelation.Sibling));
                                    __builder.AddComponentParameter(31, "IsClickable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                                    __builder.AddComponentParameter(32, "AddPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                                    __builder.CloseComponent();
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    // Other siblings get no IsClickable or edit-menu flags, so
                                    // they use ThoughtControl's own defaults whatever IsEditing
                                    // is.
                                    __builder.OpenComponent<ThoughtControl>(33);
                                    __builder.AddComponentParameter(34, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(tht2));
                                    __builder.AddComponentParameter(35, "DisplayName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(NavState.DisplayNameForThoughtId(tht2.Id)));
                                    __builder.AddComponentParameter(36, "LinkRelation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<LinkRelation>(LinkRelation.Sibling));
                                    __builder.AddComponentParameter(37, "AddPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                                    __builder.AddComponentParameter(38, "ForceBrainPageReloadAsync", ForceBrainPageReloadAsync);
                                    __builder.CloseComponent();
                                }
                            }
                            __builder.CloseElement();
                        }

                        // Separators go only between parents: with three parents, dividers follow
                        // the first and second, and none follows the last.
                        if (i < Graph.Parents.Count - 1)
                        {
                            __builder.OpenElement(39, "div");
                            // Spacer, rule, spacer: an empty div padded by 1rem, then a
                            // top-bordered div with the same padding below it.
                            __builder.AddAttribute(40, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(41, "\n                    ");
                            __builder.OpenElement(42, "div");
                            __builder.AddAttribute(43, "class", "border-t border-vapp-border");
                            __builder.AddAttribute(44, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                        }
                    }

                    // Shown under the parent list only when the add button is on and there are
                    // parents to list.
                    if (ShowAddControl && Graph.Parents.Count > 0)
                    {
                        __builder.OpenElement(45, "div");
                        __builder.AddAttribute(46, "class", "text-sm text-vapp-text-muted");
                        __builder.AddContent(47, Localizer["RelatedThoughtsControl.SiblingsNotDisplayedWhileEdit"]);
                        __builder.CloseElement();
                    }

                    // Closes the parents box; the divider below sits outside it.
                    __builder.CloseElement();

                    // Mobile divider
                    if (ShowJumps)
                    {
                        // Mobile-only divider before the jumps box, drawn under the same condition
                        // that shows that box. It sits inside the parents branch, so it also needs
                        // the parents box to have been drawn.
                        if (Graph.Jumps.Count > 0 || ShowAddControl)
                        {
                            __builder.OpenElement(48, "div");
                            __builder.AddAttribute(49, "class", "block md:hidden px-1");
                            __builder.OpenElement(50, "div");
                            __builder.AddAttribute(51, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(52, "\n                ");
                            __builder.OpenElement(53, "div");
                            __builder.AddAttribute(54, "class", "border-t border-vapp-border");
                            __builder.AddAttribute(55, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                }
            }

            // Jumps
            if (ShowJumps)
            {
                // Same visibility rule as parents: the box is shown when jumps exist or the add
                // button is on.
                if (Graph.Jumps.Count > 0 || ShowAddControl)
                {
                    __builder.OpenElement(56, "div");
                    __builder.AddAttribute(57, "class", "p-1 md:p-2 rounded border border-transparent md:border-vapp-border-subtle bg-vapp-surface-1");

                    // Add link
                    if (ShowAddControl)
                    {
                        __builder.OpenElement(58, "div");
                        __builder.AddAttribute(59, "class", "btn-quiet text-sm mb-4");
                        __builder.AddAttribute<MouseEventArgs>(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>((async () =>
                        {
                            // Starts a Jump link from the active thought.
                            await InteractionContext.StartLinkingAsync(ThoughtId, LinkRelation.Jump, null, null);
                        }))));
                        __builder.AddMarkupContent(61, "<i class=\"fas fa-plus pr-2\"></i>");
                        __builder.AddContent(62, Localizer["RelatedThoughtsControl.AddJump"]);
                        __builder.CloseElement();

                        // No jumps
                        if (Graph.Jumps.Count == 0)
                        {
                            // Nested in the add-control branch, but with no jumps the box itself
                            // only shows when ShowAddControl is set, so every empty case reaches
                            // it.
                            __builder.OpenElement(63, "div");
                            __builder.AddAttribute(64, "class", "text-sm text-vapp-text-muted");
                            __builder.AddContent(65, Localizer["RelatedThoughtsControl.JumpThoughtsPlexDisplaySummary"]);
                            __builder.CloseElement();
                        }
                    }

                    // Jumps are listed without sibling groups or separators, with the same editing
                    // flags as parents.
                    foreach (var tht in Graph.Jumps)
                    {
                        __builder.OpenComponent<ThoughtControl>(66);
                        __builder.AddComponentParameter(67, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(tht));
                        __builder.AddComponentParameter(68, "DisplayName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(NavState.DisplayNameForThoughtId(tht.Id)));
                        __builder.AddComponentParameter(69, "LinkRelation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<LinkRelation>(LinkRelation.Jump));
                        __builder.AddComponentParameter(70, "AddPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder.AddComponentParameter(71, "IsClickable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!IsEditing));
                        __builder.AddComponentParameter(72, "ShowRelatedThoughtEditMenuOnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsEditing));
                        __builder.AddComponentParameter(73, "ForceBrainPageReloadAsync", ForceBrainPageReloadAsync);
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();

                    // Mobile divider
                    if (ShowChildren)
                    {
                        // Mobile divider before the children box, drawn only when the children box
                        // will show and the jumps box was drawn.
                        if (Graph.Children.Count > 0 || ShowAddControl)
                        {
                            __builder.OpenElement(74, "div");
                            __builder.AddAttribute(75, "class", "block md:hidden px-1");
                            __builder.OpenElement(76, "div");
                            __builder.AddAttribute(77, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(78, "\n                ");
                            __builder.OpenElement(79, "div");
                            __builder.AddAttribute(80, "class", "border-t border-vapp-border");
                            __builder.AddAttribute(81, "style", "padding-bottom: " + 1.0.ToCss() + "rem");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                }
            }

            // Children
            if (ShowChildren)
            {
                // The children box follows the same rule: it shows when there are entries or the
                // add button is on.
                if (Graph.Children.Count > 0 || ShowAddControl)
                {
                    __builder.OpenElement(82, "div");
                    __builder.AddAttribute(83, "class", "p-1 md:p-2 rounded border border-transparent md:border-vapp-border-subtle bg-vapp-surface-3");

                    // Add link
                    if (ShowAddControl)
                    {
                        __builder.OpenElement(84, "div");
                        __builder.AddAttribute(85, "class", "btn-quiet text-sm mb-4");
                        __builder.AddAttribute<MouseEventArgs>(86, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>((async () =>
                        {
                            // Starts a Child link from the active thought.
                            await InteractionContext.StartLinkingAsync(ThoughtId, LinkRelation.Child, null, null);
                        }))));
                        __builder.AddMarkupContent(87, "<i class=\"fas fa-plus pr-2\"></i>");
                        __builder.AddContent(88, Localizer["ChildThoughtsControl.AddChild"]);
                        __builder.CloseElement();

                        // No children summary
                        if (Graph.Children.Count == 0)
                        {
                            __builder.OpenElement(89, "div");
                            __builder.AddAttribute(90, "class", "text-sm text-vapp-text-muted");
                            // The summary text, a space, the italic active thought name and a
                            // trailing period form one sentence.
                            __builder.AddContent(91, Localizer["RelatedThoughtsControl.ChildThoughtsPlexDisplaySummary"]);
                            __builder.AddContent(92, " ");
                            __builder.OpenElement(93, "i");
                            __builder.AddContent(94, Graph.ActiveThought.CleanedUpName);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(95, ".\n                    ");
                            __builder.CloseElement();
                        }
                    }

                    // Children use the same flags as jumps and parents, and each one receives the
                    // reload callback.
                    foreach (var tht in Graph.Children)
                    {
                        __builder.OpenComponent<ThoughtControl>(96);
                        __builder.AddComponentParameter(97, "Thought", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Thought>(tht));
                        __builder.AddComponentParameter(98, "DisplayName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(NavState.DisplayNameForThoughtId(tht.Id)));
                        __builder.AddComponentParameter(99, "LinkRelation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<LinkRelation>(LinkRelation.Child));
                        __builder.AddComponentParameter(100, "AddPadding", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder.AddComponentParameter(101, "IsClickable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!IsEditing));
                        __builder.AddComponentParameter(102, "ShowRelatedThoughtEditMenuOnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsEditing));
                        __builder.AddComponentParameter(103, "ForceBrainPageReloadAsync", ForceBrainPageReloadAsync);
                        __builder.CloseComponent();
                    }

                    __builder.CloseElement();
                }
            }

            __builder.CloseElement(); // Close flex flex-col md:gap-2 start
        }

        /// <summary>
        /// Retrieves a list of the immediate siblings.
        /// </summary>
        private List<Thought> GetSiblings(Thought tht)
        {
            // Keeps an entry s of _siblings when Graph.Links has a Child link whose ThoughtIdA is
            // the given parent and whose ThoughtIdB is s. It scans every link for every sibling,
            // and a parent with no such links gets an empty list.
            return _siblings.Where(s => Graph.Links.Any(l => l.Relation == LinkRelation.Child && l.ThoughtIdA == tht.Id && l.ThoughtIdB == s.Id)).ToList();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Is welreLio being edited?
        /// </summary>
        [Parameter]
        public bool IsEditing { get; set; }

        /// <summary>
        /// Maintain a historical record of nav state.
        /// </summary>
        [Parameter]
        public NavState NavState { get; set; }

        /// <summary>
        /// Show parents section if true.
        /// </summary>
        [Parameter]
        public bool ShowParents { get; set; } = true;

        /// <summary>
        /// Show the siblings section if true.
        /// </summary>
        [Parameter]
        public bool ShowSiblings { get; set; } = true;

        /// <summary>
        /// Show the jumps section if true.
        /// </summary>
        [Parameter]
        public bool ShowJumps { get; set; } = true;

        /// <summary>
        /// Show children section if true.
        /// </summary>
        [Parameter]
        public bool ShowChildren { get; set; } = true;

        /// <summary>
        /// Show the add control if true.
        /// </summary>
        [Parameter]
        public bool ShowAddControl { get; set; }

        /// <summary>
        /// Read only when an add button is clicked, to start linking from the active thought.
        /// </summary>
        [CascadingParameter]
        public IInteractionContext InteractionContext { get; set; }

        /// <summary>
        /// Brain data service.
        /// </summary>
        private BrainContext BrainContext => InteractionContext.BrainContext;

        /// <summary>
        /// Used to refresh the parent page in the event a ChildThoughtControlExpanded is edited.
        /// For example, if a thought is changed to an event, the ChildThoughtControlExpanded card
        /// needs to have its colors updated.
        /// </summary>
        [Parameter]
        public Func<Task> ForceBrainPageReloadAsync { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        #endregion

        #region Localization

        [Inject]
        private ILocalizer Localizer { get; set; }

        #endregion

        #region Private Properties

        /// <summary>
        /// Starts as an empty list so that renders before the first sibling fetch completes show no
        /// siblings instead of failing in GetSiblings.
        /// </summary>
        private List<Thought> _siblings = new List<Thought>();

        #region Computed Properties

        /// <summary>
        /// The thought graph being displayed.  Note that the graph is part of the NavState object.
        /// </summary>
        private ThoughtGraph Graph => NavState.Graph;

        /// <summary>
        /// The thought in this context.  Note that the thought in the Graph.ActiveThought.
        /// </summary>
        private Guid ThoughtId => Graph.ActiveThought.Id;

        /// <summary>
        /// The padding classes for the siblings.
        /// </summary>
        private string SiblingPadding => "pl-5";

        #endregion

        #endregion
    }
}
