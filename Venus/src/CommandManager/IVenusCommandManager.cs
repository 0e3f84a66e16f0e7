/*
 * Declares how callers get menu data and command instances, each call taking an
 * InteractionManager, and a one-method interface for components told of command status changes.
 */
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using Venus.Model;

namespace Venus.CommandManager
{
    public interface ICommandStatusComponent
    {
        void CommandStatusChanged();
    }

    public interface IVenusCommandManager
    {
        MenuData GetMenuData(string menuPrefixId, InteractionManager interactionManager);
        MenuData GetMenuData(string menuPrefixId, string subMenuId, InteractionManager interactionManager);
        CommandBase GetCommandById(InteractionManager interactionManager, string commandId);

        IReadOnlyCollection<CommandBase> GetAllCommands(InteractionManager interactionManager);
    }

}
