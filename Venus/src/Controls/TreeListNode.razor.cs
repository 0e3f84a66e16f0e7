/*
 * Renders one tree row and, when it is expanded, a child TreeListNode for each child, so the tree
 * is drawn recursively. All shared state comes from the cascaded TreeList: expansion, collapsing,
 * loading, highlight and child lookup by node ID, plus the toggle action. Each child receives its
 * parent's Path with its own ID appended and its parent's Level plus one. Expandability and
 * chevron opacity are cached per node ID by UpdateCanExpandAsync. InitializeAsync calls it, and
 * OnParametersSetAsync calls it again only when Node.Id changes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus.Helpers;
using System.Threading.Tasks;

namespace Venus.Controls
{
    /// <summary>
    /// A single node Razor Component which allows for recursive rendering of its children.
    /// </summary>
    public class TreeListNode : VenusComponentBase
    {
        /// <summary>
        /// The parent TreeList.
        /// </summary>
        [CascadingParameter] 
        public TreeList TreeList { get; set; }

        /// <summary>
        /// The data for the tree node represented by this component.
        /// </summary>
        [Parameter]
        public TreeNode Node { get; set; }

        /// <summary>
        /// The current level of this node.
        /// </summary>
        [Parameter]
        public int Level { get; set; }

        /// <summary>
        /// The node path for this node.
        /// </summary>
        [Parameter]
        public NodePath Path { get; set; }

        /// <summary>
        /// Cached result that decides between a toggle button and a blank spacer, so a
        /// CanExpandAsync delegate is not awaited on every render.
        /// </summary>
        private bool _canExpand;
        /// <summary>
        /// Node ID the cache was computed for. Equals is used so that boxed value-type IDs compare
        /// by value.
        /// </summary>
        private object _lastNodeId;
        /// <summary>
        /// At 1.0 or above no opacity style is emitted. Lower values dim only the toggle button.
        /// </summary>
        private float _chevronOpacity = 1.0f;

        /// <summary>
        /// Nesting is outer row div, highlight div, indented flex row (toggle slot, then content),
        /// then an optional children container. Sequence numbers are fixed per call site, which
        /// Blazor's diffing relies on.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tree-node");
            builder.AddAttribute(2, "style", $"margin-bottom: {CssExtensions.ToCss(TreeList.SpacingRems)}rem;");
            builder.AddAttribute(3, "data-tree-row", "1");
            builder.AddAttribute(4, "data-tree-row-id", Node.Id);
            // Drag data attributes appear only for nodes that GetDragAttributes accepts.
            builder.AddMultipleAttributes(5, GetDragAttributes());

            var isHighlighted = TreeList.IsNodeHighlighted(Node.Id);
            var isCyclic = IsCyclicNode();

            builder.OpenElement(6, "div");
            // Only the highlighted row gets the element id, and a null value leaves the attribute
            // out.
            builder.AddAttribute(7, "id", isHighlighted ? TreeList.HighlightedNodeElementId : null);
            builder.AddAttribute(8, "class", $"py-px {GetHighlightClasses(isHighlighted)}");
            builder.AddAttribute(9, "style", $"{GetHighlightStyle(isHighlighted)} {(isCyclic ? "opacity: 0.5;" : "")}");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "flex items-center");
            // Indent grows with depth, for example Level 2 with IndentRems 1.5 gives padding-left
            // 3rem.
            builder.AddAttribute(12, "style", $"padding-left: {CssExtensions.ToCss(Level * TreeList.IndentRems)}rem;");

            // Label nodes get no toggle slot at all, so their content starts directly at the
            // indentation.
            if (!Node.IsLabel)
            {
                // A cyclic node shows a static recycle icon instead of a button, so it cannot be
                // toggled here.
                if (isCyclic)
                {
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "flex-shrink-0 w-5 h-5 flex items-center justify-center mr-1");
                    builder.AddAttribute(15, "style", GetChevronColorStyle());
                    builder.AddMarkupContent(16, "<i class=\"fas fa-recycle text-xs\"></i>");
                    builder.CloseElement();
                }
                else if (_canExpand)
                {
                    builder.OpenElement(17, "button");
                    builder.AddAttribute(18, "type", "button");
                    builder.AddAttribute(19, "class", "flex-shrink-0 w-5 h-5 flex items-center justify-center cursor-pointer mr-1");
                    builder.AddAttribute(20, "style", $"{GetChevronColorStyle()} {GetChevronOpacityStyle()}");
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggle));
                    // Stops the click from bubbling to ancestor elements, such as the row, that
                    // may have their own click handlers.
                    builder.AddEventStopPropagationAttribute(22, "onclick", true);
                    builder.AddMultipleAttributes(23, GetKeyboardSelectableAttributes());

                    // While TreeList reports this path as loading, a spinner replaces the chevron.
                    if (TreeList.IsNodeLoading(Path))
                    {
                        builder.AddMarkupContent(24, "<i class=\"fas fa-spinner fa-spin text-xs\"></i>");
                    }
                    else
                    {
                        builder.OpenElement(25, "i");
                        builder.AddAttribute(26, "class", $"fas fa-chevron-right text-xs {TreeList.GetChevronClass(Path)}");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                else
                {
                    // The empty spacer keeps non-expandable rows aligned with sibling rows that
                    // have a button.
                    builder.AddMarkupContent(27, "<span class=\"flex-shrink-0 w-5 h-5 mr-1\"></span>");
                }
            }

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "flex-grow min-w-0");
            builder.AddContent(30, Node.Content);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            var isExpanded = TreeList.IsNodeExpanded(Path);
            var isCollapsing = TreeList.IsNodeCollapsing(Path);
            var children = TreeList.GetNodeChildren(Node.Id);

            // Children stay rendered while the path is collapsing as well as when it is expanded.
            // A null child list renders no container.
            if ((isExpanded || isCollapsing) && children != null)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", TreeList.GetChildrenContainerClass(Path));
                builder.AddAttribute(33, "style", $"margin-top: {CssExtensions.ToCss(TreeList.SpacingRems)}rem;");

                foreach (var child in children)
                {
                    builder.OpenComponent<TreeListNode>(34);
                    builder.AddComponentParameter(35, nameof(Node), child);
                    builder.AddComponentParameter(36, nameof(Level), Level + 1);
                    // Each child's path is this path plus its ID, and IsCyclicNode later scans it.
                    // TreeList reaches children through the cascade and is not passed here.
                    builder.AddComponentParameter(37, nameof(Path), Path.Append(child.Id));
                    // Keying by ID lets Blazor keep each child's component instance, and its
                    // cached expandability, when siblings reorder. Sibling IDs must therefore be
                    // distinct.
                    builder.SetKey(child.Id);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task InitializeAsync()
        {
            await UpdateCanExpandAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Track Node changes by ID.
            if (!Equals(_lastNodeId, Node.Id))
            {
                // A new Node object with an unchanged ID keeps the previously cached values.
                await UpdateCanExpandAsync();
            }
        }

        private async Task UpdateCanExpandAsync()
        {
            // Record the ID first, so later parameter sets with the same ID skip recomputation.
            _lastNodeId = Node.Id;
            _canExpand = Node.CanExpand;
            _chevronOpacity = Node.ChevronOpacity;

            if (Node.CanExpandAsync != null)
            {
                // When present, the async delegate's result overrides the synchronous CanExpand
                // flag.
                _canExpand = await Node.CanExpandAsync();
                // Opacity is read again after the await, so the value the Node holds then is the
                // one used.
                _chevronOpacity = Node.ChevronOpacity;
            }
        }

        private async Task OnToggle()
        {
            // Expansion state is keyed by path and owned by TreeList, so toggling is delegated
            // there.
            await TreeList.ToggleNodeAsync(Path);
        }

        private string GetChevronColorStyle()
        {
            if (!string.IsNullOrEmpty(TreeList.ChevronColor))
            {
                return $"color: {TreeList.ChevronColor};";
            }
            return "";
        }

        private string GetChevronOpacityStyle()
        {
            if (_chevronOpacity >= 1.0f)
            {
                return "";
            }
            // Invariant culture keeps the decimal point, so 0.5 never becomes "0,5".
            return $"opacity: {_chevronOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)};";
        }

        private bool IsCyclicNode()
        {
            // Check if cyclic nodes are allowed
            if (TreeList.AllowCyclicNodes)
                return false;

            // Check if this node's ID exists anywhere in its ancestor path
            var segments = Path.Segments;
            // Path ends with this node's own ID, so only the ancestors are checked. For path [A,
            // B, A] at node A, index 0 matches and the node is cyclic. For [A, B] at node B, only
            // index 0 is compared, so it is not.
            for (int i = 0; i < segments.Count - 1; i++) // Exclude the last segment (current node itself)
            {
                if (Equals(segments[i], Node.Id))
                    return true;
            }

            return false;
        }

        private string GetHighlightClasses(bool isHighlighted)
        {
            if (!isHighlighted)
                return "";
            
            // Any other style value adds no classes.
            return TreeList.HighlightStyle switch
            {
                TreeListHighlightStyle.Outline => "ring-1 ring-inset ring-vapp-accent-primary rounded",
                TreeListHighlightStyle.Background => "bg-vapp-accent-primary/20 rounded",
                _ => ""
            };
        }

        private string GetHighlightStyle(bool isHighlighted)
        {
            if (!isHighlighted)
                return "";
            
            // Apply custom color if specified
            if (TreeList.HighlightStyle == TreeListHighlightStyle.Outline && !string.IsNullOrEmpty(TreeList.HighlightColor))
            {
                return $"--tw-ring-color: {TreeList.HighlightColor};";
            }
            else if (TreeList.HighlightStyle == TreeListHighlightStyle.Background && !string.IsNullOrEmpty(TreeList.HighlightColor))
            {
                return $"background-color: {TreeList.HighlightColor};";
            }
            
            return "";
        }

        private Dictionary<string, object> GetKeyboardSelectableAttributes()
        {
            // Returns an empty dictionary rather than null when keyboard selection is off.
            if (!TreeList.EnableKeyboardSelection)
                return new Dictionary<string, object>();
                
            return new Dictionary<string, object>
            {
                ["keyboard-selectable"] = ""
            };
        }

        private Dictionary<string, object> GetDragAttributes()
        {
            // Needs both the draggable flag and a non-empty group. Otherwise no drag attributes
            // are added.
            if (!Node.IsDraggable || string.IsNullOrEmpty(Node.DragGroupId))
                return null;
                
            var attributes = new Dictionary<string, object>
            {
                ["data-tree-draggable"] = "1",
                ["data-tree-drag-group"] = Node.DragGroupId
            };
            
            // The parent attribute is added only when a parent ID is set.
            if (!string.IsNullOrEmpty(Node.DragParentId))
            {
                attributes["data-tree-drag-parent"] = Node.DragParentId;
            }
            
            return attributes;
        }
    }
}
