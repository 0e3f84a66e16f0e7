using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Client;

/// <summary>
/// Orders thoughts for display. When link positions are set, thoughts with a stored position come
/// first in position order; the rest, and ties, follow the sort method (dates newest first unless
/// the method is a Reverse one; types by type name, then name).
/// </summary>
public class ThoughtSorter
{
    private readonly SortMethod sortMethod;
    private readonly ThoughtTypeTree? thoughtTypeTree;
    private Dictionary<Guid, double>? linkPositions;

    public ThoughtSorter(SortMethod sortMethod, ThoughtTypeTree? thoughtTypeTree, Layout? layout = null)
    {
        this.sortMethod = sortMethod;
        this.thoughtTypeTree = thoughtTypeTree;
    }

    /// <summary>Null clears the positions, so only the sort method applies.</summary>
    public void SetLinkPositions(Dictionary<Guid, double>? positions)
    {
        linkPositions = positions;
    }

    public Comparison<Thought> GetThoughtSorter() => Compare;

    public Comparison<KeyValuePair<Thought, T>> GetPairsThoughtSorter<T>() => (a, b) => Compare(a.Key, b.Key);

    private int Compare(Thought a, Thought b)
    {
        if (linkPositions != null)
        {
            bool hasA = linkPositions.TryGetValue(a.Id, out double posA);
            bool hasB = linkPositions.TryGetValue(b.Id, out double posB);
            if (hasA != hasB)
                return hasA ? -1 : 1;
            if (hasA && posA != posB)
                return posA.CompareTo(posB);
        }

        int result = sortMethod switch
        {
            SortMethod.Modified => Nullable.Compare<DateTime>(b.ModificationDateTime, a.ModificationDateTime),
            SortMethod.ModifiedReverse => Nullable.Compare<DateTime>(a.ModificationDateTime, b.ModificationDateTime),
            SortMethod.Created => Nullable.Compare<DateTime>(b.CreationDateTime, a.CreationDateTime),
            SortMethod.CreatedReverse => Nullable.Compare<DateTime>(a.CreationDateTime, b.CreationDateTime),
            SortMethod.Activated => Nullable.Compare(b.ActivationDateTime, a.ActivationDateTime),
            SortMethod.ActivatedReverse => Nullable.Compare(a.ActivationDateTime, b.ActivationDateTime),
            SortMethod.Type => CompareNames(TypeName(a), TypeName(b)),
            SortMethod.TypeReverse => CompareNames(TypeName(b), TypeName(a)),
            SortMethod.NameReverse => CompareNames(b.Name, a.Name),
            _ => 0
        };

        if (result == 0)
            result = sortMethod == SortMethod.NameReverse ? CompareNames(b.Name, a.Name) : CompareNames(a.Name, b.Name);
        return result;
    }

    private string? TypeName(Thought thought)
    {
        return thought.TypeId.HasValue ? thoughtTypeTree?.GetItem(thought.TypeId.Value)?.Name : null;
    }

    private static int CompareNames(string? a, string? b)
    {
        return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
    }
}
