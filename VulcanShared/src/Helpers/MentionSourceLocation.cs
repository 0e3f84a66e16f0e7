
namespace VulcanShared.Helpers;

/// <summary>
/// Helps track a location in a Metadoc that mentions something.
/// </summary>
/// <param name="MetadocLineNum">The line number within the Metadoc where the mention is.</param>
/// <param name="SourceThoughtId">Which Thought the Keza containing the item that mentioned something was from.  Typically this is where they copy-pasted from.</param>
/// <param name="SourceLineNum">Which line in the source Keza.</param>
public record MentionSourceLocation(int MetadocLineNum, Guid SourceThoughtId, int SourceLineNum);
