/*
 * Toggles whether a type thought is hidden, stored as the decimal ThoughtTypeIsHidden system field
 * on the type. The command shows as checked while that field does not mark the type hidden.
 * IsChecked reads the brain graph's cached type tree, while the toggle fetches the tree afresh. If
 * the type has the field there, it is flipped and saved. Otherwise the field definition is
 * ensured, and the instance is loaded from its source or created.
 */
using VulcanShared.Pages;
using System;
using System.Threading.Tasks;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys.Logging;
using Venus.CommandManager;

namespace VulcanShared.Commands;

public class KeepVisibleWhenParentCommand : VulcanCommandBaseAsync
{
    static KeepVisibleWhenParentCommand()
    {
        Ids[typeof(KeepVisibleWhenParentCommand)] = "Thought.KeepVisibleWhenParent";
    }

    public KeepVisibleWhenParentCommand(Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

    /// <summary>
    /// Visible only for thoughts of kind Type, and CanExecute reuses this test.
    /// </summary>
    public override bool IsVisible() => IsThoughtAvailable && Thought.Kind == ThoughtKind.Type;
    public override bool IsChecked()
    {
        if (!IsBrainContextAvailable || !IsThoughtAvailable) return false;
        var systemFieldDefinitionId = SystemFieldHelper.GetSystemFieldDefinitionId(BrainContext.BrainId, SystemFieldHelper.SystemFieldEnum.ThoughtTypeIsHidden);

        var thought = BrainContext.BrainGraph.ThoughtTypeTree.GetItem(Thought.Id);
        
        // A type missing from the tree counts as checked, the same as a type with no field or a
        // field value of 0. Any other value, such as 1, leaves it unchecked.
        if (thought is null)
        {
            return true;
        }
        
        return !thought.Fields.TryGetValue(systemFieldDefinitionId, out var fieldInstance)
               || fieldInstance.DecimalValue == 0;
    }
    public override bool CanExecute() => IsVisible();

    protected override Task ExecuteAsync() => ToggleVisibleWhenParentAsync();

    private async Task ToggleVisibleWhenParentAsync()
    {
        var thoughtTypeTree = await BrainContext.GetThoughtTypeTreeAsync();
        
        var thought = thoughtTypeTree.GetItem(Thought.Id);
        var systemFieldDefinitionId = SystemFieldHelper.GetSystemFieldDefinitionId(BrainContext.BrainId, SystemFieldHelper.SystemFieldEnum.ThoughtTypeIsHidden);
        if (thought is not null && thought.Fields.TryGetValue(systemFieldDefinitionId, out var fieldInstance))
        {
            // Only an exact 1 maps to 0; 0 and any other value become 1, so 1 gives 0 and 2 gives
            // 1.
            var value = fieldInstance.DecimalValue == 1 ? 0 : 1; // start with opposite of current value
            thought.Fields[systemFieldDefinitionId].DecimalValue = value;
            await BrainContext.SaveFieldInstanceAsync(thought.Fields[systemFieldDefinitionId]);
        }
        else
        {
            await BrainContext.EnsureFieldDefinitionExistsAsync(SystemFieldHelper.SystemFieldEnum.ThoughtTypeIsHidden);
            var instance = await BrainContext.GetFieldInstanceFromSourceAsync(Thought.Id, systemFieldDefinitionId);
            
            if (instance is null)
            {
                // A new instance starts at 1, so the first toggle of a type with no stored field
                // moves it from checked to unchecked.
                const int DEFAULT_VALUE = 1;
                instance = new FieldInstance()
                {
                    Id = Guid.NewGuid(),
                    BrainId = BrainContext.BrainId,
                    CreationDateTime = DateTime.UtcNow,
                    ModificationDateTime = DateTime.UtcNow,
                    FieldDefinitionId = systemFieldDefinitionId,
                    SourceId = Thought.Id,
                    SourceType = FieldInstance.EntityType.Thought,
                    DecimalValue = DEFAULT_VALUE
                };
            }
            else
            {
                var value = instance.DecimalValue == 1 ? 0 : 1; // start with opposite of current value
                instance.DecimalValue = value;
            }
            await BrainContext.SaveFieldInstanceAsync(instance);
        }
    }
}
