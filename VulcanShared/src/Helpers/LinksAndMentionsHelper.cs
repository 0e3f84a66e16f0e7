using System.Text;
using System.Text.RegularExpressions;
using Keza.Model;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Helpers;

/// <summary>
/// Shared logic for generating mapped links, backlinks, and unlinked mentions sections
/// for note outline markdown.
/// </summary>
public class LinksAndMentionsHelper
{
    /// <summary>
    /// Written to only by the catch blocks of the backlink and mention generators.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Helpers.LinksAndMentionsHelper");

    /// <summary>
    /// Strips a run of non-word characters at either end, e.g. "“Budget”!" becomes "Budget", so the
    /// \b anchors in the mention regex can match at both ends of the name.
    /// </summary>
    private static readonly Regex NonWordBoundaryTrimRx = new(@"^\W+|\W+$", RegexOptions.Compiled);

    /// <summary>
    /// Generates the "Mapped Links" section markdown showing parents, children, siblings, and jumps.
    /// </summary>
    public static async Task<string> GenerateMappedLinksMarkdown(
        ThoughtGraph graph,
        BrainContext brainContext,
        ILocalizer localizer,
        Func<Thought, string> getThoughtUrl,
        SortMethod sortMethod = SortMethod.Name)
    {
        var relatedThoughtsText = new StringBuilder();
        // ToList gives each group its own list, so the in-place sorts below leave the graph's
        // collections untouched.
        var parents = graph.Parents.ToList();
        var children = graph.Children.ToList();
        var jumps = graph.Jumps.ToList();
        var siblings = graph.Siblings.ToList();

        // Sort concurrently - all 4 need async type lookups but operate on independent lists
        await Task.WhenAll(
            SortMappedLinksByAsync(parents, sortMethod, brainContext),
            SortMappedLinksByAsync(children, sortMethod, brainContext),
            SortMappedLinksByAsync(jumps, sortMethod, brainContext),
            SortMappedLinksByAsync(siblings, sortMethod, brainContext)
        );

        // Parent-to-sibling links are read from here: a link whose ThoughtIdA is the parent and
        // whose ThoughtIdB is a sibling puts that sibling under that parent.
        var links = graph.Links.ToList();
        // Drives the header, e.g. 2 parents, 1 jump, 3 children and 1 sibling give "#### 7 …". N0
        // adds culture group separators, such as 1,234.
        var mappedThoughtCount = parents.Count + jumps.Count + children.Count + siblings.Count;

        // The header is written even when the count is zero; in that case nothing else follows it.
        relatedThoughtsText.Append($"#### {mappedThoughtCount.ToString("N0")} {localizer["NotesEditor.MappedLinks"]}\u200B");

        if (mappedThoughtCount != 0)
        {
            // Starts true, so a "---" separator is written before the first jump or child even
            // when there are no parents.
            bool notEmpty = true;

            foreach (var parent in parents)
            {
                relatedThoughtsText.Append($"\n   ↑  [{MarkdownParseUtilities.EscapeMarkdownCharacters(parent.CleanedUpName, true)}]({getThoughtUrl(parent)})");

                var siblingIds = siblings.Select(s => s.Id);
                // Counts this parent's links to siblings. With 20 or fewer, each linked sibling is
                // listed under the parent; with more, only the count is appended in parentheses.
                var numOtherParents = links.Count(l => l.ThoughtIdA == parent.Id && siblingIds.Contains(l.ThoughtIdB));

                if (numOtherParents > 0)
                {
                    if (numOtherParents <= 20)
                    {
                        foreach (var sibling in siblings)
                        {
                            // Any means a sibling is listed once even if several matching links
                            // exist; the cost is siblings times links for each parent.
                            if (links.Any(l => l.ThoughtIdA == parent.Id && l.ThoughtIdB == sibling.Id))
                            {
                                relatedThoughtsText.Append($"\n\t  → [{MarkdownParseUtilities.EscapeMarkdownCharacters(sibling.CleanedUpName, true)}]({getThoughtUrl(sibling)})");
                            }
                        }
                    }
                    else
                    {
                        relatedThoughtsText.Append($" ({numOtherParents} {localizer["NotesEditor.Siblings"]})");
                    }
                }
                notEmpty = true;
            }

            if (jumps.Count > 0)
            {
                // The separator goes only between groups that have content; notEmpty is reset so a
                // group never writes two separators in a row.
                if (notEmpty)
                {
                    relatedThoughtsText.Append("\n---");
                    notEmpty = false;
                }
                foreach (var jump in jumps)
                {
                    relatedThoughtsText.Append($"\n  ← [{MarkdownParseUtilities.EscapeMarkdownCharacters(jump.CleanedUpName, true)}]({getThoughtUrl(jump)})");
                    notEmpty = true;
                }
            }

            if (children.Count > 0)
            {
                if (notEmpty)
                {
                    relatedThoughtsText.Append("\n---");
                    notEmpty = false;
                }

                foreach (var child in children)
                {
                    relatedThoughtsText.Append($"\n   ↓  [{MarkdownParseUtilities.EscapeMarkdownCharacters(child.CleanedUpName, true)}]({getThoughtUrl(child)})");
                    notEmpty = true;
                }
            }

            // notEmpty is always true here, because each branch above that clears it also sets it
            // again in a loop that runs at least once, so the section always ends with "---".
            if (notEmpty)
            {
                relatedThoughtsText.Append("\n---");
                notEmpty = false;
            }
        }

        return relatedThoughtsText.ToString();
    }

    /// <summary>
    /// Generates the "Backlinks" section markdown showing thoughts that reference this thought's ID.
    /// </summary>
    public static async Task<string> GenerateBacklinksMarkdown(
        Guid sourceId,
        BrainContext brainContext,
        ILocalizer localizer,
        Func<Thought, string> getThoughtUrl,
        bool hidePrivateBacklinksAndUnlinkedMentions = false,
        SortMethod sortMethod = SortMethod.Name,
        IEnumerable<Guid>? additionalSourceThoughtIds = null)
    {
        // The short GUID form is used both as the attachment search text and as the substring each
        // note line is tested for.
        var shortGuid = sourceId.ToShortGuid();
        var searchString = shortGuid;

        var backlinksText = new StringBuilder();
        var backlinks = new List<LinkInfo>();

        try
        {
            var links = await brainContext.AttachmentSearchAsync(searchString);
            // Keeps only attachment hits that come from some other thought, so the source thought
            // never backlinks itself.
            links = links.Where(s => s.SearchResultType == SearchResultType.Attachment && s.SourceId != sourceId).ToList();

            // Collect the distinct thoughts referenced by the search results
            var backlinkedThoughts = new List<Thought>();
            foreach (var result in links)
            {
                if (result.Source.SearchableEntityType != EntityType.Thought) continue;

                var thought = (await brainContext.GetThoughtAsync(result.SourceId)).Thought;
                // Each thought is added at most once; private thoughts are left out only when
                // hiding is requested.
                if (!backlinkedThoughts.Contains(thought) && !(thought.ACType == (int)ACType.Private && hidePrivateBacklinksAndUnlinkedMentions))
                {
                    backlinkedThoughts.Add(thought);
                }
            }

            // Also include thoughts from additionalSourceThoughtIds - skip DB lookup if the search already returned them
            if (additionalSourceThoughtIds != null)
            {
                foreach (var extraId in additionalSourceThoughtIds)
                {
                    // Extra ids repeat the same rules: the source itself, ids already collected,
                    // missing thoughts and hidden private thoughts are all skipped.
                    if (extraId == sourceId) continue;
                    if (backlinkedThoughts.Any(t => t.Id == extraId)) continue;

                    var extraThought = (await brainContext.GetThoughtAsync(extraId)).Thought;
                    if (extraThought == null) continue;
                    if (extraThought.ACType == (int)ACType.Private && hidePrivateBacklinksAndUnlinkedMentions) continue;

                    backlinkedThoughts.Add(extraThought);
                }
            }

            // Sorting comes before the fetch, and Task.WhenAll returns results in input order, so
            // notesResults[i] belongs to backlinkedThoughts[i].
            await SortMappedLinksByAsync(backlinkedThoughts, sortMethod, brainContext);

            // Fetch notes for all thoughts concurrently
            var notesResults = await Task.WhenAll(
                backlinkedThoughts.Select(t =>
                    brainContext.GetMarkdownForNotesAsync(t.Id, WelreLio.Core.Model.Attachment.EntityType.Thought, false)));

            var total = 0;

            // Now process the results sequentially (each iteration is fast in-memory work)
            for (var i = 0; i < backlinkedThoughts.Count; i++)
            {
                var thought = backlinkedThoughts[i];
                var outlineMarkdown = notesResults[i].Item1;
                brainContext.RecordNoteOutgoingRefsFromMarkdown(thought.Id, outlineMarkdown);

                // Counts matches within this thought, so the thought's bullet line is written only
                // before its first matching line.
                var thoughtLineNo = 0;
                var tempDocument = new Document(DocumentType.Markdown, false);
                tempDocument.SetSectionText(tempDocument.FirstSectionId, outlineMarkdown);
                for (var l = 0; l < tempDocument.LineCount; l++)
                {
                    var logicalLine = tempDocument.GetLogicalLine(l);
                    if (logicalLine.Contains(shortGuid))
                    {
                        if (thoughtLineNo == 0)
                        {
                            backlinksText.Append($"\n* [{MarkdownParseUtilities.EscapeMarkdownCharacters(thought.CleanedUpName, true)}]({getThoughtUrl(thought)})");
                        }
                        var outlineContext = tempDocument.GetLineInOutlineContext(l, 1, true);
                        // Uses the text built so far, so outline ancestors already printed for an
                        // earlier match in the same note are not repeated.
                        outlineContext = RemoveRedundantContext(outlineContext, backlinksText);
                        outlineContext = ConvertBrainLinksToLocalFormat(outlineContext, brainContext.BrainId);
                        backlinksText.Append($"\n{outlineContext}");
                        // Stores the thought id with the zero-based logical line index of the
                        // match.
                        backlinks.Add(new LinkInfo(thought.Id, l));
                        thoughtLineNo++;
                        total++;
                    }
                }
            }

            if (total > 0)
            {
                // Inserted at the front once counting is done; total counts matching lines, not
                // thoughts, e.g. two notes with 3 and 1 matching lines give "#### 4 …".
                backlinksText.Insert(0, $"#### {total.ToString("N0")} {localizer["NotesEditor.Backlinks"]}\u200B");
            }
        }
        catch (Exception e)
        {
            // After an exception, the text built so far is returned without a header.
            logger.Error($"Exception searching for backlinks: {e}");
        }

        return backlinksText.ToString();
    }

    /// <summary>
    /// Generates the "Unlinked mentions" section markdown showing thoughts whose name appears as plain text.
    /// </summary>
    public static async Task<string> GenerateUnlinkedMentionsMarkdown(
        Guid sourceId,
        Thought sourceThought,
        ThoughtGraph graph,
        BrainContext brainContext,
        ILocalizer localizer,
        Func<Thought, string> getThoughtUrl,
        bool hidePrivateBacklinksAndUnlinkedMentions = false,
        bool contextSensitiveNames = false,
        SortMethod sortMethod = SortMethod.Name,
        List<MentionSourceLocation>? mentionLocations = null,
        NotesMentionedThoughtNamesPreferences mentionsPref = NotesMentionedThoughtNamesPreferences.FullMatches)
    {
        var mentionsText = new StringBuilder();
        var currentLine = 0;

        try
        {
            var total = 0;

            var name = TrimNonWordCharacters(sourceThought.CleanedUpName);
            var names = new List<string>();
            names.Add(name);

            // Splits a comma name into its parts only when the preference allows partial matches,
            // e.g. "Paris, France" under parent "France" adds "Paris" and skips "France". A part
            // is also skipped when its other plural or singular form is a parent name.
            if (contextSensitiveNames && mentionsPref != NotesMentionedThoughtNamesPreferences.FullMatches)
            {
                var comboNames = name.Split(',');
                if (comboNames.Length > 1)
                {
                    var parentNames = new HashSet<string>();
                    foreach (var parent in graph.Parents)
                    {
                        foreach (var pn in parent.CleanedUpName.Split(','))
                        {
                            parentNames.Add(pn.Trim());
                        }
                    }

                    foreach (var nombre in comboNames)
                    {
                        var trimmedNombre = TrimNonWordCharacters(nombre.Trim());
                        var nombrePlural = CoreUtilities.GetOtherPhrasePluralOrSingular(trimmedNombre, out _);

                        if (!parentNames.Contains(trimmedNombre) && !parentNames.Contains(nombrePlural))
                        {
                            names.Add(trimmedNombre);
                        }
                    }
                }
            }

            var namesRegex = new StringBuilder();
            namesRegex.Append("(");
            foreach (var n in names)
            {
                var nn = n.Trim();
                var np = CoreUtilities.GetOtherPhrasePluralOrSingular(nn, out _);
                // After the opening "(" the length is 1, so "|" is written only before the second
                // name and those after it.
                if (namesRegex.Length > 1)
                {
                    namesRegex.Append("|");
                }
                // Each name and its other plural or singular form become escaped, word-bounded
                // alternatives, and the regex below ignores case.
                namesRegex.Append($@"\b{System.Text.RegularExpressions.Regex.Escape(nn)}\b|\b{System.Text.RegularExpressions.Regex.Escape(np)}\b");
            }
            namesRegex.Append(")");

            var nameRegex = new Regex(namesRegex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Guards against processing a thought twice by Id, since the list above removes
            // duplicates with List.Contains.
            var processedIds = new HashSet<Guid>();

            // Collect all thoughts with mentions first
            var thoughtsWithUnlinkedMentions = new List<Thought>();
            foreach (var n in names)
            {
                name = n.Trim();
                // Names shorter than two characters are not searched, though they stay in the
                // regex.
                if (name.Length < 2) continue;

                var searchString = name;
                var links = await brainContext.AttachmentSearchAsync(searchString);
                links = links.Where(s => s.SearchResultType == SearchResultType.Attachment && s.SourceId != sourceId).ToList();

                name = n.Trim();
                var np = CoreUtilities.GetOtherPhrasePluralOrSingular(name, out _);

                foreach (var result in links)
                {
                    if (result.Source.SearchableEntityType != EntityType.Thought) continue;

                    var thought = (await brainContext.GetThoughtAsync(result.SourceId)).Thought;
                    if (!thoughtsWithUnlinkedMentions.Contains(thought) && !(thought.ACType == (int)ACType.Private && hidePrivateBacklinksAndUnlinkedMentions))
                    {
                        thoughtsWithUnlinkedMentions.Add(thought);
                    }
                }
            }

            // Sorted before the concurrent fetch so that notesResults[i] lines up with
            // thoughtsWithUnlinkedMentions[i].
            await SortMappedLinksByAsync(thoughtsWithUnlinkedMentions, sortMethod, brainContext);

            var fullBrainLinkRx = new Regex(@"\[.*?\]\(brain:\/\/.*?\)", RegexOptions.Compiled);

            // Pre-fetch all notes concurrently
            var notesResults = await Task.WhenAll(
                thoughtsWithUnlinkedMentions.Select(t =>
                    brainContext.GetMarkdownForNotesAsync(t.Id, WelreLio.Core.Model.Attachment.EntityType.Thought, false)));

            for (var i = 0; i < thoughtsWithUnlinkedMentions.Count; i++)
            {
                var thought = thoughtsWithUnlinkedMentions[i];
                if (processedIds.Contains(thought.Id)) continue;
                processedIds.Add(thought.Id);

                var thoughtCount = 0;
                var (outlineMarkdown, _, _) = notesResults[i];

                var tempDocument = new Document(DocumentType.Markdown, false);
                tempDocument.SetSectionText(tempDocument.FirstSectionId, outlineMarkdown);
                tempDocument.GetSectionRange(tempDocument.FirstSectionId, false, out var start, out var end);
                // Scans only the first section's logical lines and stops after 10 mentions from a
                // thought.
                for (var lineNumber = start.LogicalLineNumber; lineNumber <= end.LogicalLineNumber && thoughtCount < 10; lineNumber++)
                {
                    var line = tempDocument.GetLogicalLine(lineNumber);

                    // Lines holding an embedded data:image link are skipped entirely.
                    if (line.Contains("](data:image/")) continue;

                    // Only the first 10000 characters of a very long line are searched.
                    if (line.Length > 10000)
                    {
                        line = line.Remove(10000);
                    }

                    // This cheap test on the raw line runs before the more costly context
                    // building.
                    var nameMatch = nameRegex.Match(line);
                    if (!nameMatch.Success) continue;

                    var index = nameMatch.Index;

                    var outlineContext = tempDocument.GetLineInOutlineContext(lineNumber, 1, false);
                    outlineContext = RemoveRedundantContext(outlineContext, mentionsText);
                    // Marks where the matching line begins within its context; with no newline,
                    // LastIndexOf returns -1 and the start is 0.
                    var lastLineStart = outlineContext.LastIndexOf("\n") + 1;

                    var strippedLine = outlineContext;
                    // Image tags and attribute markup are stripped from the matching line only,
                    // because the startat argument leaves the ancestor lines untouched.
                    strippedLine = ImageTagLocator.Replace(strippedLine, text => "", -1, lastLineStart);
                    strippedLine = MarkdownParseUtilities.AttributesRx.Replace(strippedLine, "", -1, lastLineStart);

                    var noPageLink = false;
                    var pageMdMatches = fullBrainLinkRx.Matches(strippedLine, lastLineStart);
                    // Removes brain links from the matching line so that a name inside an existing
                    // link is not counted as an unlinked mention; noPageLink records whether any
                    // link was removed.
                    var altLine = fullBrainLinkRx.Replace(strippedLine, "", -1, lastLineStart);
                    noPageLink = altLine != strippedLine;
                    strippedLine = altLine;

                    // If the name was found only inside an image, an attribute or a brain link,
                    // the line is skipped.
                    nameMatch = nameRegex.Match(strippedLine, lastLineStart);
                    if (!nameMatch.Success) continue;

                    outlineContext = strippedLine;
                    nameMatch = nameRegex.Match(outlineContext, lastLineStart);
                    if (!nameMatch.Success) continue;

                    if (thoughtCount == 0)
                    {
                        mentionsText.Append($"\n* [{MarkdownParseUtilities.EscapeMarkdownCharacters(thought.CleanedUpName, true)}]({getThoughtUrl(thought)})");
                        currentLine += 1;
                    }

                    if (noPageLink)
                    {
                        // The matches are in ascending order, and each insert restores all removed
                        // text before the next match's Index, so every link lands back at its
                        // original position.
                        foreach (Match pageMdMatch in pageMdMatches)
                        {
                            outlineContext = outlineContext.Insert(pageMdMatch.Index, pageMdMatch.Value);
                        }
                    }

                    outlineContext = ConvertBrainLinksToLocalFormat(outlineContext, brainContext.BrainId);
                    mentionsText.Append($"\n{outlineContext}");

                    // A block with k newlines spans k+1 output lines; e.g. "A\nB" adds 2, taking
                    // currentLine from 1 to 3.
                    var lines = 1;
                    for (var c = 0; c < outlineContext.Length; c++)
                    {
                        if (outlineContext[c] == '\n')
                        {
                            lines++;
                        }
                    }
                    currentLine += lines;

                    // Records the output line of the block's last line, the thought, and the
                    // matching line's offset from the start of its section.
                    mentionLocations?.Add(new MentionSourceLocation(currentLine, thought.Id, lineNumber - start.LogicalLineNumber));

                    total++;
                    thoughtCount++;
                }
            }

            if (total > 0)
            {
                mentionsText.Insert(0, $"#### {total.ToString("N0")} {localizer["NotesEditor.UnlinkedMentions"]}\u200B");
            }
        }
        catch (Exception e)
        {
            logger.Error($"Exception searching for mentions: {e}");
        }

        return mentionsText.ToString();
    }

    /// <summary>
    /// Sorts thoughts using the ThoughtSorter for the given sort method.
    /// </summary>
    private static async Task SortMappedLinksByAsync(List<Thought> thoughts, SortMethod sortMethod, BrainContext brainContext)
    {
        // Loads the type tree on every call and sorts the list in place.
        var ts = new ThoughtSorter(sortMethod, await brainContext.GetThoughtTypeTreeAsync());
        thoughts.Sort(ts.GetThoughtSorter());
    }

    /// <summary>
    /// Removes lines from the start of a context string that already appear in the StringBuilder.
    /// This avoids repeating context that was already displayed.
    /// </summary>
    public static string RemoveRedundantContext(string text, StringBuilder sb)
    {
        // Walks every line but the last. Leading lines are dropped while each one is found in sb
        // at or after the previous hit and is followed by '\n' or by the end of sb. The first line
        // not found ends the dropping, and every line after it is kept.
        var lines = text.Split(new char[] { '\n' });
        var sbIndex = 0;
        var startingNewLine = true;
        var sl = new List<string>();

        for (var index = 0; index < lines.Length - 1; index++)
        {
            if (startingNewLine)
            {
                var str = lines[index];
                // Searches from the start of the previous hit, so the dropped lines must appear in
                // sb in the same order; e.g. sb ending "\nA\nB" with text "A\nB\nC" gives "C".
                var index1 = sb.ToString().IndexOf(str, sbIndex, StringComparison.Ordinal);
                if (index1 != -1)
                {
                    char nextChar = default;
                    // nextChar stays at the default char when the hit reaches the end of sb, which
                    // counts as a whole-line match.
                    if (sb.Length > index1 + str.Length)
                        nextChar = sb[index1 + str.Length];
                    if (nextChar == default || nextChar == '\n')
                    {
                        sbIndex = index1;
                        continue;
                    }
                }
                startingNewLine = false;
            }
            sl.Add(lines[index]);
        }

        // The last line is the matching line and is always kept.
        sl.Add(lines[lines.Length - 1]);

        return string.Join("\n", sl);
    }

    /// <summary>
    /// Converts brain:// link targets to the local (brain/{brainId}/{uuid}) format,
    /// using the current brain id when the link does not specify one.
    /// </summary>
    private static string ConvertBrainLinksToLocalFormat(string markdown, Guid currentBrainId)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return markdown;

        var matches = MarkdownParseUtilities.BrainLinkRx.Matches(markdown);
        if (matches.Count == 0) return markdown;

        var sb = new StringBuilder();
        var lastIndex = 0;
        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            sb.Append(markdown.Substring(lastIndex, match.Index - lastIndex));
            var fullMatch = match.Value;
            // Drops the first and last characters of the match to get the target, then writes the
            // rewritten target in parentheses, so each match is taken to be a parenthesised link
            // target.
            var urlPart = fullMatch.Substring(1, fullMatch.Length - 2);
            CoreUtilities.ParseNotesLink(urlPart, out var linkedBrainId, out var thoughtId, out _);
            // A link that names no brain gets the current brain's id.
            if (linkedBrainId == default)
            {
                linkedBrainId = currentBrainId;
            }
            var localUrl = $"brain/{linkedBrainId}/{thoughtId}";
            sb.Append($"({localUrl})");
            lastIndex = match.Index + match.Length;
        }
        sb.Append(markdown.Substring(lastIndex));
        return sb.ToString();
    }

    private static string TrimNonWordCharacters(string name)
    {
        return NonWordBoundaryTrimRx.Replace(name, "");
    }

    /// <summary>
    /// Pairs a thought id with a zero-based logical line index in that thought's note.
    /// </summary>
    private class LinkInfo
    {
        public Guid Id;
        public int LineNum;

        public LinkInfo(Guid id, int lineNum)
        {
            Id = id;
            LineNum = lineNum;
        }
    }
}
