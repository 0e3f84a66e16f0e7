/*
 * Enables the set-tags menu section in a writeable brain when nothing is selected, or when at
 * least one selected thought is not forgotten and is Normal, Type or Tag.
 */
using WelreLio.Core.Model;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class SelectSetTagsCommand(VulcanInteractionManager interactionManager) : MenuSectionCommandBase(interactionManager)
{
    static SelectSetTagsCommand()
    {
        Ids[typeof(SelectSetTagsCommand)] = "Select.SetTags";
    }

    public override bool CanExecute()
    {
        // Example: a selection of one forgotten Normal thought gives a count of 1 but no
        // applicable thought, so CanExecute is false.
        return IsBrainWriteable && (InteractionManager.SelectedThoughts.Count == 0 || ApplicableThoughts.Count > 0);
    }

    List<Thought> ApplicableThoughts
    {
        get
        {
            return InteractionManager.SelectedThoughts.Where(t
                => t.ForgottenDateTime is null
                && t.Kind is ThoughtKind.Normal or ThoughtKind.Type or ThoughtKind.Tag)
                .ToList();
        }
    }
}
