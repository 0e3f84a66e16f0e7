/*
 * Links the selected thoughts to the active thought with LinkRelation.Parent. The base class does
 * the work; this class only supplies its id and the relation.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public class LinkSelectionAsParentsCommand : LinkSelectionAsCommandBase
{
    static LinkSelectionAsParentsCommand()
    {
        CommandBase.Ids[typeof(LinkSelectionAsParentsCommand)] = "Select.LinkAsParents";
    }

    public LinkSelectionAsParentsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override LinkRelation LinkRelation => LinkRelation.Parent;
}
