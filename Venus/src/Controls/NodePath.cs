namespace Venus.Controls;

/// <summary>
/// Path of a tree node: the ids from the root down to the node. Two paths are equal when their ids
/// are equal in order, so paths can key sets and dictionaries.
/// </summary>
public readonly struct NodePath : IEquatable<NodePath>
{
    private readonly object[] _segments;

    private NodePath(object[] segments)
    {
        _segments = segments;
    }

    public IReadOnlyList<object> Segments => _segments ?? Array.Empty<object>();

    /// <summary>
    /// Id of the node the path ends at; null for the empty (root) path.
    /// </summary>
    public object NodeId => Segments.Count > 0 ? Segments[^1] : null;

    /// <summary>
    /// The path without its last id; the empty path is its own parent.
    /// </summary>
    public NodePath Parent => Segments.Count > 0 ? new NodePath(_segments[..^1]) : this;

    public NodePath Append(object nodeId) => new NodePath([.. Segments, nodeId]);

    public bool Equals(NodePath other) => Segments.SequenceEqual(other.Segments);

    public override bool Equals(object obj) => obj is NodePath other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var segment in Segments)
            hash.Add(segment);
        return hash.ToHashCode();
    }

    public static bool operator ==(NodePath left, NodePath right) => left.Equals(right);
    public static bool operator !=(NodePath left, NodePath right) => !left.Equals(right);

    public override string ToString() => string.Join("/", Segments);
}
