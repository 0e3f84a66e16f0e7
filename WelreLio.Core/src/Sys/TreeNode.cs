namespace WelreLio.Sys;

/// <summary>
/// An item that names its own key.
/// </summary>
public interface IKeyedItem<TKey>
{
    TKey Key { get; }
}

/// <summary>
/// A node of a tree of items. The root usually carries no item.
/// </summary>
public class TreeNode<T>
{
    public TreeNode()
    {
    }

    public TreeNode(T item)
    {
        Item = item;
    }

    public T Item { get; set; }

    public TreeNode<T>? Parent { get; set; }

    public List<TreeNode<T>> Children { get; } = new();

    public TreeNode<T> AddChild(TreeNode<T> child)
    {
        child.Parent = this;
        Children.Add(child);
        return child;
    }

    /// <summary>
    /// The parent, its parent and so on up to the root, nearest first.
    /// </summary>
    public IEnumerable<TreeNode<T>> GetAllAncestors()
    {
        for (var node = Parent; node != null; node = node.Parent)
            yield return node;
    }
}

/// <summary>
/// A tree node whose item has a key, so descendants can be found by key.
/// </summary>
public class KeyedTreeNode<T, TKey> : TreeNode<T> where T : IKeyedItem<TKey>
{
    public KeyedTreeNode()
    {
    }

    public KeyedTreeNode(T item) : base(item)
    {
    }

    public TKey Key => Item.Key;

    /// <summary>
    /// Depth-first search below this node (the node itself excluded); null when no descendant has
    /// the key.
    /// </summary>
    public KeyedTreeNode<T, TKey>? FindDescendent(TKey key)
    {
        foreach (var child in Children.OfType<KeyedTreeNode<T, TKey>>())
        {
            if (child.Item != null && EqualityComparer<TKey>.Default.Equals(child.Item.Key, key))
                return child;

            var found = child.FindDescendent(key);
            if (found != null)
                return found;
        }

        return null;
    }
}
