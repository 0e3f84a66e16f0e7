using System.Text.RegularExpressions;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus.Controls;

namespace VulcanShared.Commands.Notes;

public class AddThoughtsToSelectionCommand : NotesCommandBaseFullyAsync
{
    static AddThoughtsToSelectionCommand()
    {
        Ids[typeof(AddThoughtsToSelectionCommand)] = "Notes.AddThoughtsToSelection";
    }

    public AddThoughtsToSelectionCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override async Task<bool> IsVisibleAsync()
    {
        var editor = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor;
        // Without an editor or a brain context there is no current brain id to compare links
        // against.
        if (editor is null || !IsBrainContextAvailable)
        {
            return false;
        }

        string? selectedMarkdown;
        // Any exception while reading the selection hides the command rather than propagating.
        try
        {
            selectedMarkdown = await editor.GetSelectedMarkdownAsync();
        }
        catch
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(selectedMarkdown))
        {
            return false;
        }

        var notesLinkRegex = new Regex(@"brain://[^\s\)]+", RegexOptions.Compiled);
        var matches = notesLinkRegex.Matches(selectedMarkdown);
        if (matches.Count == 0)
        {
            return false;
        }

        var brainId = BrainContext.BrainId;
        foreach (Match match in matches)
        {
            // Only thought links count, whether or not they also carry a brain id; the third out
            // value is discarded.
            var linkType = CoreUtilities.ParseNotesLink(match.Value, out var linkBrainId, out var thoughtId, out _);
            if (linkType is NotesLinkType.ThoughtLink || linkType is NotesLinkType.BrainAndThoughtLink)
            {
                // A link without a brain id is taken to refer to the current brain.
                if (linkBrainId == Guid.Empty)
                {
                    linkBrainId = brainId;
                }

                // Links into other brains, or with an empty thought id, are skipped; the first
                // qualifying link is enough to show the command.
                if (linkBrainId == brainId && thoughtId != Guid.Empty)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override async Task<bool> CanExecuteAsync()
    {
        return await IsVisibleAsync();
    }

    protected override async Task ExecuteAsync()
    {
        // The selection is parsed again here rather than reusing the visibility result, because it
        // may have changed in between.
        var editor = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor;
        if (editor is null)
        {
            return;
        }

        string? selectedMarkdown;
        try
        {
            selectedMarkdown = await editor.GetSelectedMarkdownAsync();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedMarkdown))
        {
            return;
        }

        var notesLinkRegex = new Regex(@"brain://[^\s\)]+", RegexOptions.Compiled);
        var matches = notesLinkRegex.Matches(selectedMarkdown);
        if (matches.Count == 0)
        {
            return;
        }

        var brainId = BrainContext.BrainId;
        // A set collapses repeats, so two links to the same thought give one id.
        var foundThoughtIds = new HashSet<Guid>();
        foreach (Match match in matches)
        {
            var linkType = CoreUtilities.ParseNotesLink(match.Value, out var linkBrainId, out var thoughtId, out _);
            if (linkType is NotesLinkType.ThoughtLink || linkType is NotesLinkType.BrainAndThoughtLink)
            {
                if (linkBrainId == Guid.Empty)
                {
                    linkBrainId = brainId;
                }

                if (linkBrainId == brainId && thoughtId != Guid.Empty)
                {
                    foundThoughtIds.Add(thoughtId);
                }
            }
        }

        // When nothing qualifies, the selection is left untouched.
        if (foundThoughtIds.Count > 0)
        {
            // Existing selected ids stay in place and in order; only ids not already present are
            // appended.
            var selectedIds = InteractionManager.InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
            foreach (var thoughtId in foundThoughtIds)
            {
                if (!selectedIds.Contains(thoughtId))
                {
                    selectedIds.Add(thoughtId);
                }
            }

            await InteractionManager.InteractionContext.SetSelectedThoughtIdsAsync(selectedIds, true, false);
        }
    }
}
