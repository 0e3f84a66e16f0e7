/*
 * Keeps a tree of typed items together with a flat lookup of them by id, which SetRootNode builds
 * by walking the tree breadth-first. Subclasses define how one item takes values from another.
 * SetRootNode applies that from each parent to its children, and the public ApplyInheritance
 * applies it from an item's type, found by TypeId in the lookup. Until SetRootNode runs, or after
 * Unload, the lookup is empty and IsLoaded is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.Model.Transient;

public abstract class ItemTree<T> where T : EntityBase, IKeyedItem<Guid>, ITypedEntity
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Model.Transient.ItemTree");

    private Dictionary<Guid, T> itemDictionary;
    private KeyedTreeNode<T, Guid> rootNode;

    private readonly object modifyItemDictionaryLock = new();

    /// <summary>
    /// May be called with a null type when nothing is inherited, so implementations must handle
    /// that case.
    /// </summary>
    protected abstract void ApplyInheritance(T type, T item);

    public ItemTree()
    {
        Unload();
    }

    public KeyedTreeNode<T, Guid> RootNode
    {
        get { return rootNode; }
    }

    public bool IsLoaded { get; private set; }

    public int Count
    {
        get
        {
            if (!IsLoaded) return 0;

            return itemDictionary.Count;
        }
    }

    public void Unload()
    {
        itemDictionary = new Dictionary<Guid, T>();
        rootNode = new KeyedTreeNode<T, Guid>();
        IsLoaded = false;
    }

    public void SetRootNode(KeyedTreeNode<T, Guid> rootNode)
    {
        lock (modifyItemDictionaryLock)
        {
            this.rootNode = rootNode;

            // The root node's own item is never added here; only items reached as children of some
            // node are.
            var dictionary = new Dictionary<Guid, T>();

            var queue = new Queue<TreeNode<T>>();
            queue.Enqueue(rootNode);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                var item = node.Item;

                foreach (var child in node.Children)
                {
                    var childItem = child.Item;

                    if (dictionary.ContainsKey(childItem.Id))
                    {
                        // this can happen when 2 items mutually contain/link/refer to each other
                        // it is exceptionally rare, but can happen.
                        // e.g. DB would need corrupting to make it happen.
                        logger.Error(LogMessage.Create("Cyclic tree tree detected - ignoring cyclic link."));
                        continue;
                    }

                    // Because the walk is breadth-first, the parent was already resolved against
                    // its own parent before this call, so values inherited over several levels
                    // arrive fully resolved. The root's children receive the root node's item as
                    // their parent.
                    ApplyInheritance(item, childItem);

                    dictionary.Add(childItem.Id, childItem);

                    queue.Enqueue(child);
                }
            }

            // assign prepared dictionary to current to ensure that other threads
            // only ever see the current finished dictionary;
            this.itemDictionary = dictionary;

            IsLoaded = true;
        }
    }

    public void ApplyInheritance(T target)
    {
        T type = default(T);

        // A null or empty TypeId leaves type as default, so the subclass is called with no type
        // and keeps only the item's own values.
        if (target.TypeId.HasValue && !target.TypeId.Value.Equals(Guid.Empty))
        {
            if (!itemDictionary.TryGetValue(target.TypeId.Value, out type))
            {
                // deleted type - leave this item as is
                return;
            }
        }

        ApplyInheritance(type, target);
    }

    public List<T> GetItems()
    {
        return itemDictionary.Values.ToList();
    }

    public bool ContainsItem(Guid itemId)
    {
        return itemDictionary.ContainsKey(itemId);
    }

    public T GetItem(Guid itemId)
    {
        if (itemDictionary.TryGetValue(itemId, out var item)) return item;
        return default(T);
    }
}
