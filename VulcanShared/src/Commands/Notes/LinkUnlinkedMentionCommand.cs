using System.Text.RegularExpressions;
using Venus;
using WelreLio.Client;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	/// <summary>
	/// Converts one plain-text mention of the active thought, on a tracked line of another
	/// thought's notes, into a brain link and saves those notes.
	/// </summary>
	public class LinkUnlinkedMentionCommand : VulcanCommandBaseFullyAsync
	{
		private static readonly ILogger logger = LogManager.GetLogger("Vulcan.LinkUnlinkedMentionCommand");

		private static readonly Regex FullBrainLinkRx =
			new Regex("\\[.*?\\]\\(brain:\\/\\/.*?\\)", RegexOptions.Compiled);

		static LinkUnlinkedMentionCommand()
		{
			CommandBase.Ids[typeof(LinkUnlinkedMentionCommand)] = "Notes.LinkUnlinkedMention";
		}

		public LinkUnlinkedMentionCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		// Context accessors. Source thought is the one whose notes mention the thought being viewed.
		private WelreLio.Core.Model.Thought SourceThought =>
			InteractionManager?.InteractionContext?.PendingUnlinkedMentionSourceThought;

		/// <summary>
		/// -1 means no pending line; IsVisibleAsync and ExecuteAsync both reject negative values.
		/// </summary>
		private int SourceLineNum =>
			InteractionManager?.InteractionContext?.PendingUnlinkedMentionSourceLineNum ?? -1;

		private string Phrase =>
			InteractionManager?.InteractionContext?.PendingUnlinkedMentionPhrase;

		private WelreLio.Core.Model.Thought CurrentThought =>
			InteractionManager?.InteractionContext?.BrainContext?.ActiveThought;

		public override Task<string> TitleAsync() => Task.FromResult(Localizer.Format("Commands.Notes.LinkMention", Phrase ?? ""));

		public override Task<bool> IsVisibleAsync()
		{
			var source = SourceThought;
			var ctx = InteractionManager?.InteractionContext?.BrainContext;

			// The source thought must be editable, because executing rewrites its notes, not the
			// active thought's.
			bool visible = source != null
				&& !string.IsNullOrEmpty(Phrase)
				&& SourceLineNum >= 0
				&& CurrentThought != null
				&& ctx != null
				&& ctx.Brain.AccessContext.CanWrite
				&& ctx.CanEditThought(source.Id);

			return Task.FromResult(visible);
		}

		public override async Task<bool> CanExecuteAsync()
		{
			return await IsVisibleAsync();
		}

		protected override async Task ExecuteAsync()
		{
			// Snapshot context values so the async work uses the data captured at menu time.
			var src = SourceThought;
			var current = CurrentThought;
			var lineNum = SourceLineNum;
			var phrase = Phrase;
			var bc = InteractionManager?.InteractionContext?.BrainContext;
			var clientInfo = InteractionManager?.ClientInfo;

			// Clear the pending state up front so a re-entrant invocation can't double-edit the same site.
			if (InteractionManager?.InteractionContext != null)
			{
				// Cleared before the null check below, so a menu opened for stale state is
				// consumed even when execution bails out.
				InteractionManager.InteractionContext.PendingUnlinkedMentionSourceThought = null;
				InteractionManager.InteractionContext.PendingUnlinkedMentionPhrase = null;
				InteractionManager.InteractionContext.PendingUnlinkedMentionSourceLineNum = -1;
			}

			if (src == null || current == null || bc == null || clientInfo == null || string.IsNullOrEmpty(phrase) || lineNum < 0)
			{
				return;
			}

			try
			{
				var (notesMd, _, _) = await bc.GetMarkdownForNotesAsync(src.Id, WelreLio.Core.Model.Attachment.EntityType.Thought);
				// Normalising to \n keeps line counting and character offsets consistent with
				// TryFindMatchOnLine, which splits on '\n' only.
				var notes = (notesMd ?? "").Replace("\r\n", "\n");
				if (notes.Length == 0)
				{
					return;
				}

				// Locate the unlinked occurrence on the tracked source line.
				var phraseRx = new Regex(@"\b" + Regex.Escape(phrase) + @"\b", RegexOptions.IgnoreCase);
				if (!TryFindMatchOnLine(notes, lineNum, phraseRx, out var absIndex, out var matchLength))
				{
					LinkUnlinkedMentionCommand.logger.Info(LogMessage.Create(
						$"LinkUnlinkedMention: phrase '{phrase}' not found unlinked on line {lineNum} of thought {src.Id}"));
					return;
				}

				// The original casing from the notes is used as link text, not the phrase.
				var matchedText = notes.Substring(absIndex, matchLength);

				var remoteHost = await clientInfo.GetBrainThoughtLinkRemoteHostAsync();
				var url = BrainContext.MakeBrainThoughtLinkURL(current.BrainId, current.Id, remoteHost);
				var insert = $"[{matchedText}]({url})";

				// Only the first unlinked match on the line is replaced; for "see Foo" with the
				// match at index 4, length 3, the result is "see [Foo](url)".
				var updatedNotes = notes.Substring(0, absIndex) + insert + notes.Substring(absIndex + matchLength);

				await bc.SaveNotesAsync(src.Id, WelreLio.Core.Model.Attachment.EntityType.Thought, updatedNotes, false, WelreLio.Core.Model.NoteType.MarkdownText, true);
				// Both caches are dropped, so backlink and mention lists are rebuilt with the new
				// link instead of showing the stale ones.
				bc.InvalidateDerivedThoughtCaches();

				// Remember when this source thought was linked.
				var ctx = InteractionManager?.InteractionContext;
				if (ctx != null)
				{
					// The dictionary is locked because other code may touch it concurrently; the
					// timestamp is UTC.
					lock (ctx.RecentlyLinkedMentionSourceThoughtIds)
					{
						ctx.RecentlyLinkedMentionSourceThoughtIds[src.Id] = DateTime.UtcNow;
					}
				}
			}
			catch (Exception e)
			{
				LinkUnlinkedMentionCommand.logger.Error(LogMessage.Create(
					$"LinkUnlinkedMention failed for source thought {src.Id}, line {lineNum}: {e.Message}"), e);
			}
		}

		// Locates the Nth-line phrase match, returns the absolute char index and the matched length.
		// Skips matches that already fall inside an existing [text](brain://...) markdown link.
		private static bool TryFindMatchOnLine(string notes, int lineNum, Regex phraseRx, out int absIndex, out int matchLength)
		{
			absIndex = 0;
			matchLength = 0;

			// Walk to the start of the requested line.
			int lineStart = 0;
			int curLine = 0;
			// Stops early if the notes run out of newlines; then curLine stays below lineNum and
			// the lookup fails.
			while (curLine < lineNum && lineStart < notes.Length)
			{
				var nl = notes.IndexOf('\n', lineStart);
				if (nl < 0)
				{
					break;
				}
				lineStart = nl + 1;
				curLine++;
			}
			if (curLine != lineNum)
			{
				return false; // line number out of range
			}

			var lineEnd = notes.IndexOf('\n', lineStart);
			if (lineEnd < 0)
			{
				// The last line has no trailing newline, so it runs to the end of the notes.
				lineEnd = notes.Length;
			}
			var line = notes.Substring(lineStart, lineEnd - lineStart);

			var lineMatches = FullBrainLinkRx.Matches(line);

			foreach (Match m in phraseRx.Matches(line))
			{
				// Skip if this match falls inside an existing brain:// markdown link on this line.
				bool overlapsLink = false;
				foreach (Match lm in lineMatches)
				{
					// A phrase match counts as linked only when it lies wholly inside a link span;
					// a match that merely touches one is still eligible.
					if (m.Index >= lm.Index && (m.Index + m.Length) <= (lm.Index + lm.Length))
					{
						overlapsLink = true;
						break;
					}
				}
				if (overlapsLink)
				{
					continue;
				}

				// Match.Index is relative to the line, so the line start is added to get an offset
				// into the whole notes.
				absIndex = lineStart + m.Index;
				matchLength = m.Length;
				return true;
			}

			return false;
		}
	}
}
