/*
 * Links the selected thoughts to the active thought with LinkRelation.Sibling. The base class does
 * the work; this class only supplies its id and the relation.
 */
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus;

namespace VulcanShared.Commands;

public class LinkSelectionAsJumpsCommand : LinkSelectionAsCommandBase
{
    static LinkSelectionAsJumpsCommand()
    {
        CommandBase.Ids[typeof(LinkSelectionAsJumpsCommand)] = "Select.LinkAsJumps";
    }

    public LinkSelectionAsJumpsCommand(VulcanInteractionManager interactionManager) : base(interactionManager)
    {
    }

    protected override LinkRelation LinkRelation => LinkRelation.Sibling;
}
