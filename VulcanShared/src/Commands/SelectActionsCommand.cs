/*
 * Enables the actions menu section only when the selection holds at least one Normal, Type or Tag
 * thought. A null selection yields an empty list and so disables it.
 */
using WelreLio.Core.Model;
using Venus.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands;

public class SelectActionsCommand : MenuSectionCommandBase
{
    static SelectActionsCommand()
    {
        Ids[typeof(SelectActionsCommand)] = "Select.Actions";
    }

    public SelectActionsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    public override bool CanExecute()
    {
        return ApplicableThoughts.Count > 0;
    }

    List<Thought> ApplicableThoughts
    {
        get
        {
            return SelectedThoughts?.Where(t => t.Kind is ThoughtKind.Normal or ThoughtKind.Type
                                                or ThoughtKind.Tag).ToList() ??
                   [];
        }
    }
}
