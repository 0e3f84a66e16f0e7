using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Venus.Controls;

/// <summary>
/// Represents an expandable tree list with lazy loading support.
/// </summary> 
public partial class TreeList : VenusComponentBase, IAsyncDisposable
{
	/// <summary>
	/// Unique per component instance. It scopes the drag-and-drop setup, the
	/// data-tree-list-instance attribute and the highlight element ID, so two trees on one page
	/// never share them.
	/// </summary>
	private string _instanceId = System.Guid.NewGuid().ToString("N");
	/// <summary>
	/// Holds the last highlight ID that was seen, so OnParametersSet re-renders only when the
	/// highlight actually changes.
	/// </summary>
	private object _previousHighlightedNodeId;

	/// <summary>
	/// Function to load child nodes for a given parent node.
	/// </summary>
	[Parameter] public System.Func<object, System.Threading.Tasks.Task<List<TreeNode>>> GetNodes { get; set; }
	/// <summary>
	/// Initial set of expanded nodes. Used when the component is first rendered to set the expanded state of nodes.
	/// </summary>
	[Parameter] public HashSet<NodePath> InitialOpenedNodes { get; set; } = null;
	/// <summary>
	/// The ID of the node to highlight. Highlighted nodes will have a different visual style (e.g. outline) to indicate they are active.
	/// If set to null, no nodes will be highlighted.
	/// </summary>
	[Parameter] public object HighlightedNodeId { get; set; }
	/// <summary>
	/// The color to use for chevron icons. If not set, the current color will be used.
	/// </summary>
	[Parameter] public string ChevronColor { get; set; }
	/// <summary>
	/// The indentation per tree level in rem units.
	/// </summary>
	[Parameter] public double IndentRems { get; set; } = 2.0;
	/// <summary>
	/// The spacing between tree nodes in rem units.
	/// </summary>
	[Parameter] public double SpacingRems { get; set; } = 0.5;
	/// <summary>
	/// The color to use for highlighted nodes. Only applies if <see cref="HighlightedNodeId"/> is set.
	/// </summary>
	[Parameter] public string HighlightColor { get; set; } = null;
	/// <summary>
	/// Whether multiple sibling nodes can be open at the same level. If false, opening a sibling node
	/// will automatically close any other open siblings at that level.
	/// </summary>
	[Parameter] public bool AllowMultipleOpenNodesPerLevel { get; set; } = true;
	/// <summary>
	/// Whether to allow cyclic nodes. If true, the same node can appear in the tree multiple times at different paths.
	/// If false, cyclic loops will be detected and prevented.
	/// </summary>
	[Parameter] public bool AllowCyclicNodes { get; set; } = false;
	/// <summary>
	/// Whether nodes can be selected using the keyboard.
	/// </summary>
	[Parameter] public bool EnableKeyboardSelection { get; set; } = false;
	/// <summary>Invoked when the user reorders a node by drag-and-drop.</summary>
	[Parameter] public EventCallback<TreeReorderEvent> OnReorder { get; set; }
	/// <summary>The style to use for highlighted nodes (e.g. outline or filled). Only applies if <see cref="HighlightedNodeId"/> is set.</summary>
	[Parameter] public TreeListHighlightStyle HighlightStyle { get; set; } = TreeListHighlightStyle.Outline;

	// Root level nodes
	private List<TreeNode> _rootNodes = new List<TreeNode>();

	// Tracks which nodes are expanded, keyed by their NodePath
	private HashSet<NodePath> _openedNodes = new HashSet<NodePath>();
	// Cached children loaded lazily per single node ID
	private Dictionary<object, List<TreeNode>> _loadedChildren = new Dictionary<object, List<TreeNode>>();
	// Track which nodes are currently loading their children
	private HashSet<NodePath> _loadingNodes = new HashSet<NodePath>();
	// Track which nodes are currently in the process of closing (for smooth animation)
	private HashSet<NodePath> _collapsingNodes = new HashSet<NodePath>();
	// Track which nodes are currently in the process of opening (for smooth animation)
	private HashSet<NodePath> _expandingNodes = new HashSet<NodePath>();

	/// <summary>
	/// Gets the element ID of the highlighted node for scrolling.
	/// </summary>
	public string HighlightedNodeElementId => $"tree-list-highlight-{_instanceId}";

	[Inject] private VenusJS VenusJS { get; set; }

	protected override async Task InitializeAsync()
	{
		// The set is copied so that opening and closing nodes never changes the caller's
		// InitialOpenedNodes.
		if (InitialOpenedNodes != null)
			_openedNodes = new HashSet<NodePath>(InitialOpenedNodes);

		// Load root nodes
		_rootNodes = await GetNodes(null) ?? new List<TreeNode>();

		// Load the children of the initially opened nodes
		foreach (var path in _openedNodes.ToList())
		{
			// LoadNodeChildrenAsync also walks opened descendants. A path reached a second time
			// finds its children cached by node ID, so GetNodes is not called again for it.
			await LoadNodeChildrenAsync(path);
		}

		_previousHighlightedNodeId = HighlightedNodeId;
	}

	protected override void OnParametersSet()
	{
		base.OnParametersSet();

		// object.Equals treats two nulls as equal and compares boxed values by value, so passing
		// the same ID again does not count as a change.
		if (!object.Equals(_previousHighlightedNodeId, HighlightedNodeId))
		{
			_previousHighlightedNodeId = HighlightedNodeId;
			StateHasChanged();
		}
	}

	/// <summary>
	/// Loads the children of a node and of its opened descendants.
	/// </summary>
	private async Task LoadNodeChildrenAsync(NodePath path)
	{
		// Skips a path that is already loading, so repeated clicks do not start a second load for
		// the same path.
		if (_loadingNodes.Contains(path))
			return;

		var nodeId = path.NodeId;
		_loadingNodes.Add(path);
		// Renders before the await so the loading state for this path is visible while GetNodes
		// runs.
		await InvokeAsync(StateHasChanged);

		try
		{
			// The cache is keyed by node ID, not by path. A node that appears under several
			// parents shares one child list and is fetched once. A null result is cached as an
			// empty list, so a leaf is not fetched again.
			if (!_loadedChildren.ContainsKey(nodeId))
			{
				_loadedChildren[nodeId] = await GetNodes(nodeId) ?? new List<TreeNode>();
			}

			var children = _loadedChildren[nodeId];

			// Load children of child nodes that are already open
			foreach (var child in children)
			{
				var childPath = path.Append(child.Id);
				// Recursion goes only into children whose path is already open. Because the opened
				// set is finite, this ends even when IDs repeat along a path.
				if (_openedNodes.Contains(childPath))
				{
					await LoadNodeChildrenAsync(childPath);
				}
			}
		}
		finally
		{
			// Runs in finally so that an exception from GetNodes does not leave the path marked as
			// loading forever.
			_loadingNodes.Remove(path);
			await InvokeAsync(StateHasChanged);
		}
	}

    /// <summary>
    /// Open a node by its path
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>  
    public async Task OpenNode(NodePath path)
	{
		if (_openedNodes.Contains(path))
			return; // Already open

		// Find and close sibling paths first (before state change to avoid flickering)
		var siblingsToClose = AllowMultipleOpenNodesPerLevel ? null : 
			GetSiblingPaths(path).Where(s => _openedNodes.Contains(s)).ToList();

		// Mark as expanding for animation
		_expandingNodes.Add(path);

		// Open this node immediately for responsive UI
		_openedNodes.Add(path);

		// Load children for clicked node
		await LoadNodeChildrenAsync(path);

		// The node is first rendered with the "expanding" class (max-height 0). About 20 ms later
		// the flag is dropped and it switches to "expanded", so the CSS transition has a starting
		// frame. InvokeAsync brings the change back onto the renderer's context.
		_ = Task.Run(async () =>
		{
			await Task.Delay(20);
			await InvokeAsync(() =>
			{
				_expandingNodes.Remove(path);
				StateHasChanged();
			});
		});

		// Close siblings if needed (with same animation as regular close, all skipping state changes)
		if (siblingsToClose != null && siblingsToClose.Count > 0)
		{
			foreach (var siblingPath in siblingsToClose)
			{
				// Siblings are awaited one after another and each waits AnimationDurationMs.
				// Closing three siblings therefore keeps OpenNode from returning for about 600 ms.
				await CloseNodeWithAnimationAsync(siblingPath, skipStateChange: true);
			}
			
			// Single batched state change after all operations complete
			await InvokeAsync(StateHasChanged);
		}

	}

	/// <summary>
	/// Close a node by its path
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public void CloseNode(NodePath path)
	{
		// CloseNode returns before the node is closed. IsNodeExpanded stays true until the
		// collapse delay has passed.
		if (!_openedNodes.Contains(path))
			return;

		// Fire and forget - don't await to allow concurrent closes for sibling animations
		_ = CloseNodeWithAnimationAsync(path, skipStateChange: false);
	}

	/// <summary>
	/// Close a node with animation support
	/// </summary>
	private async Task CloseNodeWithAnimationAsync(NodePath path, bool skipStateChange)
	{
		// The collapsing check stops a second close of the same path from starting another delay
		// and closing twice.
		if (!_openedNodes.Contains(path) || _collapsingNodes.Contains(path))
			return;

		// Mark as collapsing to trigger transition
		_collapsingNodes.Add(path);
		
		if (!skipStateChange)
		{
			await InvokeAsync(StateHasChanged);
		}

		// Wait for transition to complete
		await Task.Delay(AnimationDurationMs);

		// Remove from collapsing set and actually close
		_collapsingNodes.Remove(path);
		// Descendants are closed as well, so reopening this node shows its children collapsed.
		CloseNodeInternal(path);

		if (!skipStateChange)
		{
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Internal method to close a node (without animation)
	/// </summary>
	private void CloseNodeInternal(NodePath path)
	{
		// Descendants are computed from the cached child lists before anything is removed. Only
		// children that are loaded are visited.
		var descendantPaths = GetAllDescendantPaths(path);
		
		// Close this node and all descendants
		_openedNodes.Remove(path);
		foreach (var descendantPath in descendantPaths)
		{
			_openedNodes.Remove(descendantPath);
			// Clears the collapsing flag of each descendant, so none keeps the "collapsing" class
			// after its ancestor has closed.
			_collapsingNodes.Remove(descendantPath);
		}
	}

	/// <summary>
	/// Gets all currently opened node paths.
	/// </summary>
	/// <returns>A copy of the opened nodes collection.</returns>
	public HashSet<NodePath> GetOpenedNodes()
	{
		// Returns a copy, so callers cannot change the tree's open state through the result.
		return new HashSet<NodePath>(_openedNodes);
	}

	/// <summary>
	/// Checks if a specific node path is currently expanded.
	/// </summary>
	/// <param name="path">The node path to check.</param>
	/// <returns>True if the node is expanded, false otherwise.</returns>
	public bool IsNodeExpanded(NodePath path)
	{
		return _openedNodes.Contains(path);
	}

	/// <summary>
	/// Checks whether the specified node is loading its children.
	/// </summary>
	/// <param name="path">The node path to check.</param>
	/// <returns>True if the node is currently loading, false otherwise.</returns>
	public bool IsNodeLoading(NodePath path)
	{
		return _loadingNodes.Contains(path);
	}

	/// <summary>
	/// Checks whether the specified node is currently collapsing.
	/// </summary>
	/// <param name="path">The node path to check.</param>
	/// <returns>True if the node is currently collapsing, false otherwise.</returns>
	public bool IsNodeCollapsing(NodePath path)
	{
		return _collapsingNodes.Contains(path);
	}

	/// <summary>
	/// Checks whether the specified node path is currently expanding (animating open).
	/// </summary>
	/// <param name="path">The node path to check.</param>
	/// <returns>True if the node is currently expanding, false otherwise.</returns>
	public bool IsNodeExpanding(NodePath path)
	{
		return _expandingNodes.Contains(path);
	}

	/// <summary>
	/// Checks if a node is highlighted, using object equality comparison.
	/// </summary>
	/// <param name="id">The ID to check for highlighting.</param>
	/// <returns>True if the node should be highlighted.</returns>
	public bool IsNodeHighlighted(object id)
	{
		// A null highlight never matches, not even a node whose ID is null.
		return HighlightedNodeId != null && object.Equals(HighlightedNodeId, id);
	}

	/// <summary>
	/// Gets the children of a node by its ID if they are currently loaded.
	/// </summary>
	/// <param name="id">The node ID to get children for.</param>
	/// <returns>The list of child nodes if loaded, null otherwise.</returns>
	public List<TreeNode> GetNodeChildren(object id)
	{
		// Returns the cached list itself, not a copy. Changing it changes what the tree shows.
		return _loadedChildren.TryGetValue(id, out var children) ? children : null;
	}

	/// <summary>
	/// Scrolls the highlighted node into view.
	/// </summary>
	public async Task ScrollToHighlightedNodeAsync()
	{
		if (HighlightedNodeId == null)
			return;

		// Gives a pending render time to put the highlight element in place before scrolling to
		// it.
		await Task.Delay(50); // Give UI time to update
		await VenusJS.DomUtilsInvokeVoidAsync("scrollElementIntoView", HighlightedNodeElementId, "smooth", "center");
	}

	/// <summary>
	/// Checks whether a node with the specified ID is currently visible in the tree.
	/// This includes root nodes and children of expanded nodes only.
	/// </summary>
	/// <param name="nodeId">The node ID to check for visibility.</param>
	/// <returns>True if the node is visible, false otherwise.</returns>
	public bool IsNodeIdVisible(object nodeId)
	{
		// Helper local function to compare node IDs using object.Equals
		bool IsNodeMatch(object id) => object.Equals(id, nodeId);

		// Check root nodes
		if (_rootNodes.Any(n => IsNodeMatch(n.Id)))
			return true;

		// Check children of all expanded nodes (only loaded children)
		foreach (var expandedPath in _openedNodes)
		{
			var children = GetNodeChildren(expandedPath.NodeId);
			if (children != null && children.Any(c => IsNodeMatch(c.Id)))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Gets all currently visible node IDs in the tree (root nodes + children of expanded nodes).
	/// </summary>
	/// <returns>A HashSet containing all visible node IDs.</returns>
	public HashSet<object> GetAllVisibleNodeIds()
	{
		// Duplicate IDs shared by several paths appear once, because boxed values compare by
		// Equals.
		var visibleIds = new HashSet<object>();

		// Add root node IDs
		foreach (var rootNode in _rootNodes)
		{
			visibleIds.Add(rootNode.Id);
		}

		// Add children of all expanded nodes (only loaded children)
		foreach (var path in _openedNodes)
		{
			var children = GetNodeChildren(path.NodeId);
			if (children != null)
			{
				foreach (var child in children)
				{
					visibleIds.Add(child.Id);
				}
			}
		}

		return visibleIds;
	}

	/// <summary>
	/// Get all sibling paths (paths with same parent but different node ID).
	/// </summary>
	private List<NodePath> GetSiblingPaths(NodePath path)
	{
		var paths = new List<NodePath>();
		var nodeId = path.NodeId;
		var parentPath = path.Parent;
		
		// Get the siblings list from the parent
		List<TreeNode> nodesToCheck;
		
		// A path with one segment has an empty parent, so its siblings are the root nodes.
		if (parentPath.Segments.Count == 0)
		{
			// Root level path - check root nodes
			nodesToCheck = _rootNodes;
		}
		else
		{
			// Non-root path - check children of the parent in loadedChildren
			var parentNodeId = parentPath.NodeId;
			// If the parent's children are not cached, no siblings are returned and nothing is
			// closed.
			if (!_loadedChildren.TryGetValue(parentNodeId, out nodesToCheck))
				return paths; // Parent children not loaded yet
		}

		// Find all siblings (same parent, different node ID)
		foreach (var node in nodesToCheck)
		{
			// Siblings are compared by ID, so any sibling entry with the same ID as this node is
			// also left open.
			if (!object.Equals(node.Id, nodeId))
			{
				var siblingPath = parentPath.Append(node.Id);
				paths.Add(siblingPath);
			}
		}

		return paths;
	}

	/// <summary>
	/// Get all descendant paths (children, grandchildren, etc.) of a given path.
	/// </summary>
	private List<NodePath> GetAllDescendantPaths(NodePath path)
	{
		var descendantPaths = new List<NodePath>();
		var nodeId = path.NodeId;
		
		// Use the node ID to find children in loadedChildren
		if (_loadedChildren.TryGetValue(nodeId, out var children))
		{
			foreach (var child in children)
			{
				// Skip if this would create a cycle (child already in the path)
				if (path.Segments.Any(s => object.Equals(s, child.Id)))
					continue;
					
				var childPath = path.Append(child.Id);
				descendantPaths.Add(childPath);
				// Recursively get all descendant paths
				descendantPaths.AddRange(GetAllDescendantPaths(childPath));
			}
		}

		return descendantPaths;
	}

	/// <summary>
	/// Toggles the open state of a node.
	/// </summary>
	/// <param name="path">The node path to toggle.</param>
	public async Task ToggleNodeAsync(NodePath path)
	{
		if (_openedNodes.Contains(path))
		{
			CloseNode(path);
		}
		else
		{
			await OpenNode(path);
		}
	}

	/// <summary>
	/// Toggles the open state of the first node found with the given ID.
	/// </summary>
	/// <param name="nodeId">The ID of the node to toggle.</param>
	public async Task ToggleNodeByIdAsync(object nodeId)
	{
		// Root nodes are searched first, then opened paths in HashSet order. Which path wins for
		// an ID that occurs several times is not fixed.
		var firstPath = FindFirstPathWithNodeId(nodeId);
		if (firstPath.HasValue)
		{
			await ToggleNodeAsync(firstPath.Value);
		}
	}

	/// <summary>
	/// Finds the first path in the tree that matches the specified node ID.
	/// </summary>
	/// <param name="nodeId">The node ID to search for.</param>
	/// <returns>The first matching NodePath, or null if not found.</returns>
	public NodePath? FindFirstPathWithNodeId(object nodeId)
	{
		// Check root nodes first
		var rootMatch = _rootNodes.FirstOrDefault(n => object.Equals(n.Id, nodeId));
		if (rootMatch != null)
		{
			var path = new NodePath();
			return path.Append(nodeId);
		}


		// Search in expanded paths
		foreach (var expandedPath in _openedNodes)
		{
			var children = GetNodeChildren(expandedPath.NodeId);
			if (children != null)
			{
				// Check children (could have multiple paths to same node)
				var childMatch = children.FirstOrDefault(c => object.Equals(c.Id, nodeId));
				if (childMatch != null)
				{
					var path = expandedPath.Append(nodeId);
					return path;
				}
			}
		}


		return null;
	}

	/// <summary>
	/// Gets the CSS class for the children container based on expansion/collapse state.
	/// </summary>
	/// <param name="path">The node path to get the class for.</param>
	/// <returns>CSS class string.</returns>
	public string GetChildrenContainerClass(NodePath path)
	{
		// Expanding is checked before collapsing, so a node in both sets renders as expanding.
		if (_expandingNodes.Contains(path))
			return "tree-list-children expanding";
		if (_collapsingNodes.Contains(path))
			return "tree-list-children collapsing";
		return "tree-list-children expanded";
	}

	/// <summary>
	/// Gets the CSS class for the chevron icon based on expansion state.
	/// </summary>
	/// <param name="path">The node path to get the class for.</param>
	/// <returns>CSS class string.</returns>
	public string GetChevronClass(NodePath path)
	{
		// The chevron turns back as soon as collapsing starts, while the node is still in the
		// opened set.
		if (_openedNodes.Contains(path) && !_collapsingNodes.Contains(path))
			return "tree-list-chevron expanded";
		return "tree-list-chevron";
	}

	/// <summary>
	/// Collapses all expanded nodes and their descendants in the tree.
	/// </summary>
	public void CollapseAll()
	{
		// ClearState also drops the cached children, so the next open fetches them again. Root
		// nodes are kept.
		ClearState();
		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Expands all nodes up to and including the deepest existing level.
	/// A node's children are only expanded if those children have their own children.
	/// </summary>
	/// <param name="shouldExpandNode">
	/// Optional predicate that receives a node ID and returns true if the node should be expanded.
	/// If null, all nodes will be expanded (subject to the "has children" requirement).
	/// </param>
	/// <returns>A task that completes when expansion is finished.</returns>
	public async Task ExpandDeepestLevelAsync(System.Func<object, bool> shouldExpandNode = null)
	{
		if (_isBulkExpandCollapsing)
			return;

		// The flag is set before the first await, so a second bulk call made during loading
		// returns at once. The finally block resets it even after an exception.
		_isBulkExpandCollapsing = true;

		try
		{
			// Collect paths that are candidates for expansion
			var paths = new List<NodePath>();

			// With nothing open, the root nodes are the candidates. Otherwise the candidates are
			// the children of paths at the deepest open level only. Example: with [A] and [A, B]
			// open, maxDepth is 2, so only B's children are considered and shallower branches do
			// not advance.
			if (_openedNodes.Count == 0)
			{
				// If nothing is expanded, expand all root nodes
				foreach (var root in _rootNodes)
				{
					if (!root.IsLabel && (shouldExpandNode == null || shouldExpandNode(root.Id)))
					{
						paths.Add(new NodePath().Append(root.Id));
					}
				}
			}
			else
			{
				// Find max depth
				var maxDepth = _openedNodes.Max(p => p.Segments.Count);

				// For nodes at the current max depth, check if they have children and expand those
				var currentDepthNodes = _openedNodes.Where(p => p.Segments.Count == maxDepth).ToList();

				foreach (var openedPath in currentDepthNodes)
				{
					// Check if this node has any children
					var children = GetNodeChildren(openedPath.NodeId);

					// Only consider children we are allowed to expand
					if (children != null)
					{
						foreach (var child in children)
						{
							if (!child.IsLabel && (shouldExpandNode == null || shouldExpandNode(child.Id)))
							{
								var childPath = openedPath.Append(child.Id);
								if (!_openedNodes.Contains(childPath))
								{
									paths.Add(childPath);
								}
							}
						}
					}
				}
			}

			// Load the children of the candidate nodes
			foreach (var path in paths)
			{
				// Children are fetched one candidate at a time, before any candidate is opened.
				var nodeId = path.NodeId;
				if (!_loadedChildren.ContainsKey(nodeId))
				{
					_loadedChildren[nodeId] = await GetNodes(nodeId) ?? new List<TreeNode>();
				}
			}

			// Expand only the candidates that have children
			foreach (var path in paths)
			{
				var children = GetNodeChildren(path.NodeId);
				if (children != null && children.Count > 0)
				{
					// Only candidates with a non-empty child list are opened, so leaves are never
					// marked open. No expanding animation flag is set here.
					_openedNodes.Add(path);
				}
			}

			await InvokeAsync(StateHasChanged);
		}
		finally
		{
			_isBulkExpandCollapsing = false;
		}
	}

	/// <summary>
	/// Collapses only the deepest level of expanded nodes.
	/// </summary>
	public void CollapseDeepestLevel()
	{
		if (_isBulkExpandCollapsing)
			return;

		// Max throws on an empty sequence, so this return has to come first.
		if (_openedNodes.Count == 0)
			return;

		// Find the maximum depth of all expanded nodes
		var maxDepth = _openedNodes.Max(p => p.Segments.Count);

		// Get all nodes at the deepest level
		var deepestNodes = _openedNodes.Where(p => p.Segments.Count == maxDepth).ToList();

		// Remove them from opened nodes, collapsing and expanding sets
		foreach (var path in deepestNodes)
		{
			// Only the deepest paths are removed. Nothing below them is open, because it would be
			// deeper.
			_openedNodes.Remove(path);
			_collapsingNodes.Remove(path);
			_expandingNodes.Remove(path);
		}

		InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Maximum number of nodes that can be expanded at once when expanding all children.
	/// </summary>
	private const int ExpandChildrenMaxNodes = 100;
	
	/// <summary>
	/// Guard against re-entrant bulk expand/collapse operations.
	/// </summary>
	private bool _isBulkExpandCollapsing = false;

	/// <summary>
	/// Opens a node by its ID and expands those of its direct child nodes that have children of their own.
	/// Limited to <see cref="ExpandChildrenMaxNodes"/> (100) nodes to prevent performance issues.
	/// </summary>
	/// <param name="nodeId">The node ID whose children should all be expanded.</param>
	/// <param name="shouldExpandNode">
	/// Optional predicate that receives a node ID and returns true if the node should be expanded.
	/// If null, all children will be expanded.
	/// </param>
	/// <returns>A task that completes when expansion is finished, with true if the limit was hit.</returns>
	public async Task<bool> ExpandAllChildrenAsync(object nodeId, System.Func<object, bool> shouldExpandNode = null)
	{
		if (_isBulkExpandCollapsing)
			return false;

		_isBulkExpandCollapsing = true;
		var hitLimit = false;

		try
		{
			// Find the first path where this node ID exists
			var startPath = FindFirstPathWithNodeId(nodeId);
			// Returning inside try still runs finally, so the guard flag is reset.
			if (!startPath.HasValue)
				return false;

			// Get the starting node's path
			var currentPath = startPath.Value; // Store the starting path of the node
			// First, open the starting node itself so its children become visible
			if (!_openedNodes.Contains(currentPath))
			{
				// The start node is opened directly, without animation and without the loading
				// state.
				_openedNodes.Add(currentPath);

				// Load this node's children if not already loaded
				if (!_loadedChildren.ContainsKey(currentPath.NodeId))
				{
					_loadedChildren[currentPath.NodeId] = await GetNodes(currentPath.NodeId) ?? new();
				}
			}

			// Get the children at this starting point
			var childrenToExpand = GetNodeChildren(currentPath.NodeId);

			// An already open start node whose children are not cached ends here without opening
			// anything.
			if (childrenToExpand == null)
				return false;

			// Expand the children up to the limit
			// We track expansion with a simple counter for performance
			var nodesExpanded = 0;
			
			foreach (var child in childrenToExpand)
			{
				// Skip labels and nodes excluded by the predicate
				if (child.IsLabel || (shouldExpandNode != null && !shouldExpandNode(child.Id)))
					continue;

				// Create the path for this child relative to the current path
				var childPath = currentPath.Append(child.Id);

				if (_openedNodes.Contains(childPath))
					continue;
				
				// Load this child's children if not already loaded
				if (!_loadedChildren.ContainsKey(child.Id))
				{
					// Children are cached by child.Id, so a leaf is fetched once even though it is
					// never opened.
					_loadedChildren[child.Id] = await GetNodes(child.Id) ?? new();
				}

				// Check if this child node has children to expand
				var childChildren = GetNodeChildren(child.Id);

				// Only expand if the node has children
				if (childChildren != null && childChildren.Count > 0)
				{
					_openedNodes.Add(childPath);
					// Only children that are actually opened count toward the limit. Skipped
					// leaves and excluded nodes do not. At 100 opened nodes the loop stops and the
					// method returns true.
					if (++nodesExpanded >= ExpandChildrenMaxNodes)
					{
						hitLimit = true;
						break;
					}
				}
			}

			// CRITICAL: Push the calculated tree state back to the rendering loop
			await InvokeAsync(StateHasChanged);
		}
		finally
		{
			_isBulkExpandCollapsing = false;
		}

		return hitLimit;
	}

	/// <summary>
	/// Collapses all nodes except the specified node and its ancestors.
	/// Keeps the path from root to the specified node expanded.
	/// </summary>
	/// <param name="nodeId">
	/// The ID of the node to keep expanded along with its ancestors. If null, all nodes are collapsed.
	/// </param>
	public async Task CollapseAllExceptPathToAsync(object nodeId)
	{
		if (nodeId == null)
		{
			// A null ID collapses everything.
			CollapseAll();
			return;
		}

		// Find the path to this node
		var startPath = FindFirstPathWithNodeId(nodeId);
		if (!startPath.HasValue)
		{
			// Node not found, collapse everything
			CollapseAll();
			return;
		}

		// Build set of paths that should remain open (ancestors, plus the node itself if it is open)
		var pathsToKeepOpen = new HashSet<NodePath>();
		// Builds the ancestor paths segment by segment. Example: for [A, B, C], [A] and [A, B] are
		// always kept, and [A, B, C] only if it is open now.
		var currentPath = new NodePath();

		// Add each segment of the path as we go
		foreach (var segment in startPath.Value.Segments)
		{
			currentPath = currentPath.Append(segment);
			if (currentPath.Segments.Count < startPath.Value.Segments.Count || _openedNodes.Contains(currentPath))
				pathsToKeepOpen.Add(currentPath);
		}

		// Clear all existing state
		ClearState();

		// Open the kept nodes
		await OpenNodesAsync(pathsToKeepOpen);

		// Trigger UI update
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Refreshes the tree by reloading all root nodes and re-opening previously expanded nodes.
	/// </summary>
	public async Task RefreshAsync()
	{
		// Save current state
		var previouslyOpened = GetOpenedNodes();

		// Clear all existing state
		ClearState();

		// Reload root nodes
		_rootNodes = await GetNodes(null) ?? new List<TreeNode>();

		// Re-open the previously expanded nodes
		await OpenNodesAsync(previouslyOpened);

		// Root nodes are reloaded before the saved paths are reopened, so each reopen fetches
		// fresh child lists.
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Refreshes the tree by reloading all nodes while maintaining the expanded state.
	/// Unlike RefreshAsync(), this preserves references to existing nodes in the backend.
	/// </summary>
	/// <param name="forceRemount">
	/// If true (default), forces Blazor to completely remount the component by clearing state first.
	/// If false, attempts smooth diff-based update (may not work if TreeNode doesn't override Equals/GetHashCode).
	/// </param>
	public async Task RefreshSmoothAsync(bool forceRemount = true)
	{
		// Save current state
		var previouslyOpened = GetOpenedNodes();

		// Load fresh root nodes from backend
		var newRootNodes = await GetNodes(null) ?? new List<TreeNode>();

		// Build new state structures
		var newOpenedNodes = new HashSet<NodePath>();
		var newLoadedChildren = new Dictionary<object, List<TreeNode>>();
		// A path counts as present only if all its ancestors' children are already in
		// newLoadedChildren. Deeper paths therefore succeed on later passes. Example: {[A], [A,
		// B]} may fail [A, B] on the first pass and open it on the second. The loop stops when a
		// pass adds nothing, and paths that no longer exist are dropped.
		var remainingToOpen = new HashSet<NodePath>(previouslyOpened);
		int previousOpenCount;

		// Attempt to re-open paths using object.Equals comparison
		do
		{
			previousOpenCount = newOpenedNodes.Count;

			foreach (var path in remainingToOpen.ToList())
			{
				if (newOpenedNodes.Contains(path))
					continue;

				// Check if this path exists in the new tree
				if (PathExistsInTree(path, newRootNodes, newLoadedChildren))
				{
					// Load this node's children
					var currentNodeId = path.NodeId;
					if (!newLoadedChildren.ContainsKey(currentNodeId))
					{
						newLoadedChildren[currentNodeId] = await GetNodes(currentNodeId) ?? new List<TreeNode>();
					}

					newOpenedNodes.Add(path);
					remainingToOpen.Remove(path);
				}
			}
		}
		while (remainingToOpen.Count > 0 && newOpenedNodes.Count > previousOpenCount);

		// Rendering once with no root nodes discards the keyed TreeListNode components, so they
		// are recreated instead of diffed.
		if (forceRemount)
		{
			// Force component remount by clearing all state first
			// This will trigger a full re-create of child components
			_rootNodes = new List<TreeNode>();
			_loadedChildren = new Dictionary<object, List<TreeNode>>();
			_openedNodes = new HashSet<NodePath>();
			_collapsingNodes.Clear();
			_expandingNodes.Clear();

			// Trigger UI update with empty state to force remount
			await InvokeAsync(StateHasChanged);
		}

		// Apply new state (either after clearing or as initial state)
		_rootNodes = newRootNodes;
		// The new collections are swapped in whole. _loadingNodes is left untouched.
		_openedNodes = newOpenedNodes;
		_loadedChildren = newLoadedChildren;
		_collapsingNodes.Clear();
		_expandingNodes.Clear();

		// Trigger UI update with new content
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Helper method to check if a path exists in the tree structure.
	/// Uses object.Equals for node ID comparison.
	/// </summary>
	private bool PathExistsInTree(NodePath path, List<TreeNode> rootNodes, Dictionary<object, List<TreeNode>> loadedChildren)
	{
		// An empty path names no node.
		if (path.Segments.Count == 0)
			return false;

		// Check if first segment matches a root node
		var firstId = path.Segments[0];
		if (!rootNodes.Any(n => object.Equals(n.Id, firstId)))
			return false;

		// Walk the rest of the path through loaded children
		for (int i = 1; i < path.Segments.Count; i++)
		{
			// Children are looked up by the parent's ID, not its path, matching the node-ID cache.
			var parentId = path.Segments[i - 1];
			var childId = path.Segments[i];

			// Get parent's children
			if (!loadedChildren.TryGetValue(parentId, out var children))
			{
				// Parent's children not loaded yet, path doesn't exist
				return false;
			}

			// Check if child exists in parent's children
			if (!children.Any(c => object.Equals(c.Id, childId)))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Resets and clears all internal tree state.
	/// </summary>
	private void ClearState()
	{
		_openedNodes.Clear();
		_loadedChildren.Clear();
		_collapsingNodes.Clear();
		_expandingNodes.Clear();
    }
   
	protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
	{
		// Drag-and-drop is set up only when OnReorder has a delegate at first render. Setting
		// OnReorder later does not enable it.
		if (firstRender && OnReorder.HasDelegate && !_dragSetupDone)
		{
			_dragSetupDone = true;
			// The reference is kept so DisposeAsync can release it. Without that release, the JS
			// side would keep this instance reachable.
			_dotNetRef = DotNetObjectReference.Create(this);
			await VenusJS.TreeListDragDropInvokeVoidAsync("setup", _instanceId, _dotNetRef);
		}
	}

	/// <summary>JS calls this when the user releases a drag to a new position.</summary>
	[JSInvokable]
	public async Task OnReorderFromJs(TreeReorderEvent e)
	{
		if (OnReorder.HasDelegate)
			await OnReorder.InvokeAsync(e);
	}

	public async System.Threading.Tasks.ValueTask DisposeAsync()
	{
		if (_dragSetupDone)
		{
			// Errors from the JS call are ignored so disposal always reaches the release of the
			// .NET reference.
			try { await VenusJS.TreeListDragDropInvokeVoidAsync("dispose", _instanceId); } catch { }
		}
		_dotNetRef?.Dispose();
		_dotNetRef = null;
	}

	/// <summary>
	/// Open multiple node's by there paths, taking care of the proper order of opening nodes.
	/// </summary>
	/// <param name="paths"></param>
	/// <returns></returns>
	private async Task OpenNodesAsync(HashSet<NodePath> paths)
	{
		// Keep attempting to open paths until no more can be opened
		// This handles dependencies between node states
		int previousOpenCount;
		
		// Repeats passes until every path is open or a pass opens nothing new.
		do
		{
			previousOpenCount = _openedNodes.Count;
			
			foreach (var path in paths.ToList())
			{
				if (_openedNodes.Contains(path))
					continue;

				// Try to open this path - it may fail if dependencies aren't met
				await OpenNode(path);
				
				if (_openedNodes.Contains(path))
				{
					// The argument set is emptied as paths open, so callers must pass a set they
					// own.
					paths.Remove(path); // Successfully opened, remove from pending
				}
			}
		}
		while (paths.Count > 0 && _openedNodes.Count > previousOpenCount);
	}

	private bool _dragSetupDone = false;
	private DotNetObjectReference<TreeList> _dotNetRef;
	/// <summary>
	/// Must stay equal to the 0.2s transitions in TreeList.razor. Otherwise nodes are removed
	/// before or after the collapse animation ends.
	/// </summary>
	private const int AnimationDurationMs = 200; // Matches CSS transition duration
}
