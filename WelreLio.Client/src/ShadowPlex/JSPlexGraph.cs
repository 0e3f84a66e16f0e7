/*
 * Flattens a neighbourhood of thoughts into a map from ID string to an entry that lists the ID
 * strings of that thought's children, parents, jumps and siblings, plus the ID of the root.
 * FromThoughtRep walks a linked ThoughtRep structure depth-first through all four relation kinds.
 * FromThoughtLists builds a one-level map around a single active thought from plain lists. In both
 * builders, every ID named in a relation list also gets its own key in nodes, so looking up a
 * neighbour always finds an entry.
 */
using System.Reflection;
using WelreLio.Core.Model;

namespace WelreLio.Client.ShadowPlex;

[Obfuscation(Exclude = true)]
public class JSPlexGraph
{
    public string rootId { get; set; }
    public Dictionary<string, JSPlexEntry> nodes { get; set; } = new Dictionary<string, JSPlexEntry>();

    /// <summary>
    /// Counts distinct thoughts, since each thought is stored under one key.
    /// </summary>
    public int NodeCount => nodes.Count;

    public static JSPlexGraph FromThoughtRep(ThoughtRep root)
    {
        var graph = new JSPlexGraph();
        graph.rootId = root.Thought.Id.ToString();

        var stack = new Stack<ThoughtRep>();
        // Keyed by Guid, so a thought reached along several paths is only expanded once.
        var visited = new HashSet<Guid>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Add returns false for a thought already processed. A node reached again through a
            // back link, such as a child's parent list naming this node, is skipped instead of
            // rebuilt, which also ends the loop on cyclic graphs.
            if (!visited.Add(node.Thought.Id)) continue;

            var entry = new JSPlexEntry();

            if (node.Children != null)
            {
                foreach (var c in node.Children)
                {
                    entry.children.Add(c.Thought.Id.ToString());
                    stack.Push(c);
                }
            }

            if (node.Parents != null)
            {
                foreach (var p in node.Parents)
                {
                    entry.parents.Add(p.Thought.Id.ToString());
                    stack.Push(p);
                }
            }

            if (node.Jumps != null)
            {
                foreach (var j in node.Jumps)
                {
                    entry.jumps.Add(j.Thought.Id.ToString());
                    stack.Push(j);
                }
            }

            if (node.Siblings != null)
            {
                foreach (var s in node.Siblings)
                {
                    entry.siblings.Add(s.Thought.Id.ToString());
                    stack.Push(s);
                }
            }

            // Relations are recorded in the order the ThoughtRep lists them, and duplicates within
            // one list are kept.
            graph.nodes[node.Thought.Id.ToString()] = entry;
        }

        return graph;
    }

    public static JSPlexGraph FromThoughtLists(
        Guid activeId,
        List<Thought> children,
        List<Thought> parents,
        List<Thought> jumps,
        List<Thought> siblings)
    {
        var graph = new JSPlexGraph();
        graph.rootId = activeId.ToString();

        var entry = new JSPlexEntry();
        foreach (var t in children)
        {
            entry.children.Add(t.Id.ToString());
            // Neighbours get empty entries because their own relations are not known from these
            // lists.
            graph.nodes[t.Id.ToString()] = new JSPlexEntry();
        }
        foreach (var t in parents)
        {
            entry.parents.Add(t.Id.ToString());
            graph.nodes[t.Id.ToString()] = new JSPlexEntry();
        }
        foreach (var t in jumps)
        {
            entry.jumps.Add(t.Id.ToString());
            graph.nodes[t.Id.ToString()] = new JSPlexEntry();
        }
        foreach (var t in siblings)
        {
            entry.siblings.Add(t.Id.ToString());
            graph.nodes[t.Id.ToString()] = new JSPlexEntry();
        }

        // Written last, so if activeId also appears in one of the lists, its empty placeholder is
        // replaced by the full entry.
        graph.nodes[activeId.ToString()] = entry;
        return graph;
    }
}

[Obfuscation(Exclude = true)]
public class JSPlexEntry
{
    public List<string> children { get; set; } = new List<string>();
    public List<string> parents { get; set; } = new List<string>();
    public List<string> jumps { get; set; } = new List<string>();
    public List<string> siblings { get; set; } = new List<string>();
}
