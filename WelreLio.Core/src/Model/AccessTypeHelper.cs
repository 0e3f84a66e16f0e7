namespace WelreLio.Core.Model;

/// <summary>
/// Orders access types by how much they allow (the numbers do not: PublicReader is above Admin).
/// </summary>
public static class AccessTypeHelper
{
    /// <summary>
    /// Best first.
    /// </summary>
    public static readonly AccessType[] AccessTypePriority =
        [AccessType.Admin, AccessType.Writer, AccessType.Reader, AccessType.PublicReader, AccessType.NoValue];

    private static int Rank(AccessType accessType)
    {
        var index = Array.IndexOf(AccessTypePriority, accessType);
        return index < 0 ? AccessTypePriority.Length : index;
    }

    public static AccessType GetBestAccessType(AccessType a, AccessType b) => Rank(a) <= Rank(b) ? a : b;

    /// <summary>
    /// True when the access type allows at least what <paramref name="required"/> allows.
    /// </summary>
    public static bool IsAccessTypeAtLeast(this AccessType accessType, AccessType required) => Rank(accessType) <= Rank(required);
}
