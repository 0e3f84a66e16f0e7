using WelreLio.Core.Response;

namespace WelreLio.Core;

/// <summary>
/// Merging of duplicates found by the data integrity checks.
/// </summary>
public static class ThoughtMergeHelper
{
    /// <summary>
    /// Merges the link <paramref name="sourceLinkId"/> into <paramref name="destinationLinkId"/>
    /// (see <see cref="BrainLogic.MergeLinkIntoAsync"/>).
    /// </summary>
    public static Task<BasicResponse> MergeLinksAsync(BrainLogic brainLogic, BrainTransaction tx, Guid sourceLinkId, Guid destinationLinkId, bool registerUndo,
        Func<Guid, Task<string>> getNoteInMarkdownFunc) =>
        brainLogic.MergeLinkIntoAsync(tx, sourceLinkId, destinationLinkId, registerUndo, getNoteInMarkdownFunc);
}
