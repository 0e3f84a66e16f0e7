/*
 * Builds a Markdown summary of the to-do items in a thought's notes, plus counts of pending and
 * done items. ForThoughtIdAsync loads the thought and its notes and runs a cheap text check. Notes
 * that pass go to GetSummaryForSourceWithNotes, which matches each logical line against the two
 * regexes. It writes one linked heading, then each item with its outline context, dropping context
 * lines that RemoveRedundantContext finds already written. LineInfos gets one entry per output
 * line: -1 for the heading and context lines, and the note line number for items.
 */
using Keza.Model;
using System.Text;
using System.Text.RegularExpressions;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Client.ToDoList;

public class ToDoSource
{
	/* Public */
	public readonly string Name;
	public readonly DateTime Modified;
	public string MarkdownLines { get; private set; } = null!;
	/// <summary>
	/// Parallel to the lines of MarkdownLines, one entry per line.
	/// </summary>
	public List<LineInfo> LineInfos { get; private set; } = null!;
	public int PendingCount { get; private set; }
	public int DoneCount { get; private set; }

	public bool IsExpanded { get; set; }

	/// <summary>
	/// A line matches after any number of "&gt; " prefixes, one optional "--: ", ":-: " or ":-- "
	/// prefix, and any tabs, followed by "- ".
	/// </summary>
	private const string ToDoItemRegexPattern = "^(?>> )*(?>(?>--: )|(?>:-: )|(?>:-- ))?\\t*- ";
	private const string DoneItemRegexPattern = "^(?>> )*(?>(?>--: )|(?>:-: )|(?>:-- ))?\\t*\\+ ";
	public static readonly Regex ToDoItemRegex = new Regex(ToDoItemRegexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
	public static readonly Regex DoneItemRegex = new Regex(DoneItemRegexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

	private ToDoSource(string name, DateTime modified, string markdownLines, List<LineInfo> lineInfos, int pendingCount, int doneCount, bool isExpanded)
	{
		this.Name = name;
		this.Modified = modified;
		this.MarkdownLines = markdownLines;
		this.LineInfos = lineInfos;
		this.PendingCount = pendingCount;
		this.DoneCount = doneCount;
		this.IsExpanded = isExpanded;
	}
	public override bool Equals(object? other)
	{
		// Name and Modified are left out here, and GetHashCode leaves them out as well.
		if (other is ToDoSource s)
			return s.MarkdownLines == MarkdownLines && s.PendingCount == PendingCount && s.DoneCount == DoneCount && s.LineInfos.SequenceEqual(this.LineInfos);
		return false;
	}
	/// <summary>
	/// Uses only fields that Equals also compares, so equal objects hash alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(MarkdownLines, PendingCount, DoneCount);

	public static async Task<ToDoSource?> ForThoughtIdAsync(BrainContext brainContext, Guid id)
	{
		// A disposed or disposing context gives null rather than querying it.
		if (brainContext.IsDisposedOrDisposing)
			return null;

		var src = (await brainContext.GetThoughtAsync(id)).Thought;
		// Forgotten thoughts yield no source.
		if (src != null && !src.ForgottenDateTime.HasValue)
		{
			string? notes = (await brainContext.GetMarkdownForNotesAsync(src.Id, Attachment.EntityType.Thought)).markdown;
			if (!string.IsNullOrEmpty(notes))
			{
				if (HasPotentialTodos(notes))
				{
					var lineInfos = new List<LineInfo>();
					(string markdownLines, int pendingCount, int doneCount) = GetSummaryForSourceWithNotes(brainContext, src, notes!, lineInfos);
					// Notes with no matching items give null, so every returned source has at
					// least one item.
					if (pendingCount > 0 || doneCount > 0)
						return new ToDoSource(src.CleanedUpName, src.ModificationDateTime, markdownLines, lineInfos, pendingCount, doneCount, true);
				}
			}
		}
		return null;
	}

	private static bool HasPotentialTodos(string notes)
	{
		// Both regexes need "- " or "+ ", so notes without either can skip the Document parse.
		return notes.Contains("- ") || notes.Contains("+ ");
	}

	private static async Task<(string markdownText, int pendingCount, int doneCount)> GetSummaryForSourceAsync(BrainContext brainContext, IAttachmentSource src, List<LineInfo> lineInfos)
	{
		(string notes, _, _) = await brainContext.GetMarkdownForNotesAsync(src.Id, (src is Thought) ? Attachment.EntityType.Thought : Attachment.EntityType.Link);
		return await Task.FromResult(GetSummaryForSourceWithNotes(brainContext, src, notes, lineInfos));
	}

	private static (string markdownText, int pendingCount, int doneCount) GetSummaryForSourceWithNotes(BrainContext brainContext, IAttachmentSource src, string notes, List<LineInfo> lineInfos)
	{
		int pendingCount = 0;
		int doneCount = 0;

		var doc = new Document(DocumentType.Markdown, false);
		doc.SetSectionText(doc.FirstSectionId, notes);
		int mountainLines = 0;
		var sb = new StringBuilder();
		for (int i = 0; i < doc.LineCount; i++) //Go over Markdown Document
		{
			string line = doc.GetLogicalLine(i);
			// Pending is tested first, so a line is never counted twice; horizontal rules such as
			// "- - -" match the pattern but are excluded.
			bool isPendingItem = ToDoItemRegex.IsMatch(line) && !line.IsHorizontalRule();
			bool isDoneItem = !isPendingItem && DoneItemRegex.IsMatch(line) && !line.IsHorizontalRule();
			if (isPendingItem)
				pendingCount++;
			if (isDoneItem)
				doneCount++;
			if (isPendingItem || isDoneItem)
			{
				// The heading is written only before the first item; non-Thought sources get an
				// empty link target.
				if (mountainLines == 0)
				{
					string thoughtRoute = "";
					if (src is Thought)
						thoughtRoute = Utils.GetBrainRoute(brainContext.BrainId, src.Id);
					sb.Append($"### [{MarkdownParseUtilities.EscapeMarkdownCharacters(src.CleanedUpName, true)}]({thoughtRoute})\n"); //Add ToDo Text
					lineInfos.Add(new LineInfo { ThoughtId = src.Id, LineNum = -1 });
				}
				string todoItem = doc.GetLineInOutlineContext(i, 0, includeMarkdownMarks: false, reverseEngineerSymbolicText: false);
				// The item keeps its own marker, which makes it a box in the list.
				todoItem = todoItem.Insert(todoItem.LastIndexOf('\n') + 1, isPendingItem ? "- " : "+ ");
				todoItem = RemoveRedundantContext(todoItem, sb);
				// Each newline means one context line above the item, and each gets a -1 entry so
				// LineInfos stays aligned.
				int newlineCount = todoItem.Count(c => c == '\n');
				for (int j = 0; j < newlineCount; j++)
					lineInfos.Add(new LineInfo { ThoughtId = src.Id, LineNum = -1 });
				sb.Append(todoItem + "\n");
				// LineNum counts the note's lines from 1.
				lineInfos.Add(new LineInfo { ThoughtId = src.Id, LineNum = i + 1 });
				mountainLines++;
			}
		}
		return (sb.ToString(), pendingCount, doneCount);
	}

	public static string RemoveRedundantContext(string text, StringBuilder sb)
	{
		// Context lines are skipped while each one is found in sb, searching from where the
		// previous one matched. After the first miss, every later line is kept. Example: with sb
		// "A\nB\n" and text "A\nC\nitem", A is skipped, C is kept, and the result is "C\nitem".
		string[] lines = text.Split('\n');
		int startingIndex = 0;
		bool foundingAllExistingLines = true;
		var keepers = new List<string>();
		for (int i = 0; i < lines.Length - 1/*The last line will never be in the StringBuilder*/; i++)
		{
			if (foundingAllExistingLines)
			{
				string line = lines[i];
				int separatorIndex = sb.ToString().IndexOf(line, startingIndex, StringComparison.Ordinal);
				if (separatorIndex != -1)
				{
					char nextLineSeparatorChar = '\0';
					// A match counts only if it ends sb or is followed by a newline.
					if (sb.Length > separatorIndex + line.Length)
						nextLineSeparatorChar = sb[separatorIndex + line.Length];
					if (nextLineSeparatorChar == '\0' || nextLineSeparatorChar == '\n')
					{
						startingIndex = separatorIndex;
						continue;
					}
					else
						foundingAllExistingLines = false;
				}
				else
					foundingAllExistingLines = false;
			}
			keepers.Add(lines[i]);
		}
		// The item line is always kept.
		keepers.Add(lines[lines.Length - 1]);
		return string.Join("\n", keepers);
	}
}
