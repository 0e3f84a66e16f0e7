/*
 * Enables the set-type menu section in a writeable brain when nothing is selected, or when at
 * least one selected thought is not forgotten and is Normal, Type or Tag.
 */
using WelreLio.Core.Model;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class SelectSetTypeCommand(VulcanInteractionManager interactionManager) : MenuSectionCommandBase(interactionManager)
{
    static SelectSetTypeCommand()
    {
        Ids[typeof(SelectSetTypeCommand)] = "Select.SetType";
    }

    public override bool CanExecute()
    {
        // Example: an empty selection enables it, while a selection made only of forgotten
        // thoughts or of other kinds disables it.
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
