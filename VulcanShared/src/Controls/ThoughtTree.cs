using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Venus.Controls;
using WelreLio.Client;
using WelreLio.Core.Model;

namespace VulcanShared.Controls;

/// <summary>
/// The brain's thoughts as an expandable tree (Venus TreeList), rooted at RootId or else at the
/// brain's home thought. A node's children are its child thoughts, followed by its jumps and
/// parents when ShowParentsAndJumps is set. Clicking a row activates the thought.
/// </summary>
public class ThoughtTree : VenusComponentBase
{
    private const int MaxPathSearch = 500;

    [Parameter] public Guid? RootId { get; set; }
    [Parameter] public bool IsOnContentBackground { get; set; }
    [Parameter] public bool ShowParentsAndJumps { get; set; }
    [Parameter] public bool EnableKeyboardSelection { get; set; }

    [CascadingParameter] public IInteractionContext? InteractionContext { get; set; }

    private TreeList? _treeList;
    private object? _highlightedId;

    private BrainContext? BrainContext => InteractionContext?.BrainContext;
    private Guid EffectiveRootId => RootId ?? InteractionContext?.BrainSettings?.HomeThoughtId ?? Guid.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // On the content background the rows take the content theme's text colour; on the plex's
        // background (TreeView's wallpaper or gradient) the plex's thought text colour, as the cards do.
        if (IsOnContentBackground)
            builder.AddAttribute(1, "class", "text-vusr-text-primary");
        else
            builder.AddAttribute(1, "style", "color: " + InteractionContext?.BrainSettings?.Colors.ThoughtText.ToCssRgba(1.0));
        builder.OpenComponent<TreeList>(2);
        builder.AddComponentParameter(3, "GetNodes", (Func<object, Task<List<TreeNode>>>)GetNodesAsync);
        builder.AddComponentParameter(4, "HighlightedNodeId", _highlightedId);
        builder.AddComponentParameter(5, "AllowCyclicNodes", true);
        builder.AddComponentParameter(6, "EnableKeyboardSelection", EnableKeyboardSelection);
        builder.AddComponentParameter(7, "IndentRems", 1.0);
        builder.AddComponentReferenceCapture(8, value => _treeList = (TreeList)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private async Task<List<TreeNode>> GetNodesAsync(object? parentId)
    {
        var brainContext = BrainContext;
        if (brainContext == null || EffectiveRootId == Guid.Empty)
            return new();

        if (parentId == null)
        {
            var root = (await brainContext.GetThoughtAsync(EffectiveRootId)).Thought;
            return root == null ? new() : new() { CreateNode(root, "") };
        }

        var graph = await brainContext.MaybeGetRelatedAsync((Guid)parentId, halfBaked: false);
        var nodes = graph.Children.Select(t => CreateNode(t, "")).ToList();
        if (ShowParentsAndJumps)
        {
            nodes.AddRange(graph.Jumps.Select(t => CreateNode(t, "→ ")));
            nodes.AddRange(graph.Parents.Select(t => CreateNode(t, "↑ ")));
        }
        return nodes;
    }

    private TreeNode CreateNode(Thought thought, string prefix) => new(thought.Id, builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "cursor-pointer truncate");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(thought.Id)));
        builder.AddContent(3, prefix + thought.CleanedUpName);
        builder.CloseElement();
    }, canExpand: true);

    private async Task ActivateAsync(Guid thoughtId)
    {
        HighlightNode(thoughtId);
        if (BrainContext != null)
            await BrainContext.ActivateThoughtAsync(thoughtId);
    }

    public async Task RefreshAsync()
    {
        if (_treeList != null)
            await _treeList.RefreshAsync();
    }

    public void HighlightNode(object id)
    {
        _highlightedId = id;
        StateHasChanged();
    }

    public async Task HighlightNodeAsync(object id, bool scrollIntoView = false)
    {
        _highlightedId = id;
        await InvokeAsync(StateHasChanged);
        if (scrollIntoView && _treeList != null)
            await _treeList.ScrollToHighlightedNodeAsync();
    }

    public void ClearHighlight()
    {
        _highlightedId = null;
        StateHasChanged();
    }

    /// <summary>
    /// Opens the nodes on a shortest way from the root down to the thought (found by walking up
    /// through parents) and highlights it.
    /// </summary>
    public async Task EnsureThoughtVisibleAsync(Guid thoughtId, bool scrollIntoView)
    {
        var path = await FindPathFromRootAsync(thoughtId);
        if (_treeList != null && path != null)
        {
            var nodePath = new NodePath();
            foreach (var id in path.Take(path.Count - 1))
            {
                nodePath = nodePath.Append(id);
                await _treeList.OpenNode(nodePath);
            }
        }
        await HighlightNodeAsync(thoughtId, scrollIntoView);
    }

    private async Task<List<Guid>?> FindPathFromRootAsync(Guid thoughtId)
    {
        var brainContext = BrainContext;
        var rootId = EffectiveRootId;
        if (brainContext == null || rootId == Guid.Empty)
            return null;

        // Breadth-first search upwards; cameFrom maps a thought to its child on the way down.
        var cameFrom = new Dictionary<Guid, Guid> { [thoughtId] = Guid.Empty };
        var queue = new Queue<Guid>(new[] { thoughtId });
        while (queue.Count > 0 && cameFrom.Count < MaxPathSearch)
        {
            var current = queue.Dequeue();
            if (current == rootId)
            {
                var path = new List<Guid>();
                for (var id = current; id != Guid.Empty; id = cameFrom[id])
                    path.Add(id);
                return path;
            }
            var graph = await brainContext.MaybeGetRelatedAsync(current, halfBaked: false);
            foreach (var parent in graph.Parents.Where(p => !cameFrom.ContainsKey(p.Id)))
            {
                cameFrom[parent.Id] = current;
                queue.Enqueue(parent.Id);
            }
        }
        return null;
    }

    public Task ExpandDeepestAsync() => _treeList?.ExpandDeepestLevelAsync() ?? Task.CompletedTask;

    public void CollapseDeepest() => _treeList?.CollapseDeepestLevel();

    /// <summary>Returns true when the expansion stopped at the tree's limit.</summary>
    public async Task<bool> ExpandAllChildrenOfHighlightedAsync() =>
        _treeList != null && _highlightedId != null && await _treeList.ExpandAllChildrenAsync(_highlightedId);

    public Task CollapseAllExceptHighlightedAsync() =>
        _treeList != null && _highlightedId != null ? _treeList.CollapseAllExceptPathToAsync(_highlightedId) : Task.CompletedTask;
}
