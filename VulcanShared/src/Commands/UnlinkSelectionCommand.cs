/*
 * Removes every link between the active thought and any selected thought, in either direction.
 * Execute starts the async work without awaiting it. That work loads the active thought's related
 * graph, collects the matching link ids and checks access to the active thought and to the
 * selection. It then deletes the links, asking for confirmation first when some of them carry
 * attachments.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class UnlinkSelectionCommand(VulcanInteractionManager interactionManager) : VulcanCommandBase(interactionManager)
{
    static UnlinkSelectionCommand()
    {
        Ids[typeof(UnlinkSelectionCommand)] = "Select.Unlink";
    }

    public override bool CanExecute()
    {
        return HasSelectedThoughts && BrainContext?.ActiveThought is not null;
    }

    protected override void Execute()
    {
        if (!IsBrainContextAvailable || !HasSelectedThoughts)
            return;

        var selectedThoughtIds = SelectedThoughts!.Select(t => t.Id).ToList();
        UnlinkSelectedThoughtsFromActiveThoughtAsync(selectedThoughtIds);
    }

    private async Task UnlinkSelectedThoughtsFromActiveThoughtAsync(IReadOnlyList<Guid> thoughtIds)
    {
        // The filter keeps only links with the active thought on one end and a selected thought on
        // the other, checked both ways because the active thought may be stored as either A or B.
        ThoughtGraph? graph = (await BrainContext.GetRelatedAsync(BrainContext.ActiveThought.Id)).Data;
        List<Guid> linkIds = new List<Guid>();
        foreach (Link link in graph.Links)
        {
            if ((link.ThoughtIdA == BrainContext.ActiveThought.Id && thoughtIds.Contains(link.ThoughtIdB)) ||
                (link.ThoughtIdB == BrainContext.ActiveThought.Id && thoughtIds.Contains(link.ThoughtIdA)))
            {
                linkIds.Add(link.Id);
            }
        }

        if (linkIds.Count > 0)
        {
            if (!await BrainContext.VerifyAccessToThoughtAsync(BrainContext.ActiveThought.Id))
            {
                return;
            }

            // A non-empty result from the selection check aborts before anything is deleted.
            if ((await BrainContext.VerifyAccessToSelectedThoughtsAsync(thoughtIds.ToList(), false)).Count > 0)
            {
                return;
            }

            // Check if any links have content and warn the user
            int linksWithContent = await CountLinksWithContentAsync(linkIds);

            // Example: if one of three matching links has attachments, the message shows a count
            // of 1, and all three are deleted only if Remove is chosen.
            if (linksWithContent > 0)
            {
                InteractionManager.VenusSession.DisplayAlert(Localizer.Format("LinkContextMenu.ConfirmUnlinkSelectionHasContent", linksWithContent),
                    null,
                    new string[]
                    {
                        Localizer["Button.Remove", 0],
                        Localizer["Button.Cancel", 0],
                    },
                    new Func<Task>[]
                    {
                        () => BrainContext.DeleteLinksAsync(linkIds)!,
                        null!,
                    }, false, false);
            }
            else
            {
                await BrainContext.DeleteLinksAsync(linkIds);
            }
        }
    }

    private async Task<int> CountLinksWithContentAsync(List<Guid> linkIds)
    {
        int count = 0;
        // Makes one attachment query per link; a link counts when its top-level attachment list is
        // non-null and has at least one entry.
        foreach (var linkId in linkIds)
        {
            var attachments = await BrainContext.GetTopLevelAttachmentsAsync(linkId, Attachment.EntityType.Link, true);
            if (attachments.Item != null && attachments.Item.Count > 0)
                count++;
        }
        return count;
    }
}
