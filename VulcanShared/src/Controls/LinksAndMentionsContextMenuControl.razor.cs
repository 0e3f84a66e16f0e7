/*
 * Component that, when initialized, sets up the injected interaction manager with the cascading
 * interaction context and then loads menu data under the "LinksAndMentionsContextMenu" key.
 */
using Microsoft.AspNetCore.Components;
using Venus;
using Venus.Controls.Menu;

namespace VulcanShared.Controls;

public partial class LinksAndMentionsContextMenuControl : VenusComponentBase
{

   [CascadingParameter]
   public IInteractionContext InteractionContext { get; set; } = null!;

   [Parameter]
   public Func<string, Task> OnCommandClickedAsync { get; set; } = null!;

   [Inject]
   private Commands.VulcanCommandManager VulcanCommandManager { get; set; } = null!;

   [Inject]
   private Pages.VulcanInteractionManager InteractionManager { get; set; } = null!;

   /// <summary>
   /// Assigned in Initialize and unset before it.
   /// </summary>
   private MenuData _menuData;

   protected override void Initialize()
   {
      // Only the interaction context is passed; the other twelve arguments are null. This call
      // comes first so GetMenuData receives an already-initialized manager.
      InteractionManager.Initialize(
          InteractionContext,
          null,
          null,
          null,
          null,
          null,
          null,
          null,
          null,
          null,
          null,
          null,
          null
      );

      _menuData = VulcanCommandManager.GetMenuData("LinksAndMentionsContextMenu", InteractionManager);
   }
}
