/*
 * Holds menu and icon definitions loaded from JSON, plus command types found by scanning
 * assemblies, and combines them into MenuData for an interaction manager. Each load merges into
 * ordinal, case-sensitive dictionaries, where a later entry replaces an earlier one with the same
 * id, and passes the icons to the icon provider. Building a menu inlines standalone menus
 * referenced by item id, collects every id in the resulting tree and creates each discovered
 * command type whose id appears. A load must come before any menu building, and
 * RegisterCommandAssemblies before InitializeAllCommands or any lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Venus.Model;
using Venus.Services;
using static Venus.MenuAndIconInfoSerializer;

namespace Venus.CommandManager
{
    /// <summary>
    /// Marker attribute with no members; it can be placed only on classes and is not inherited by
    /// their subclasses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ModifierUpdateAttribute : Attribute
    {
    }

    public abstract class VenusCommandManagerBase<TInteractionManager> where TInteractionManager : InteractionManager
    {
        private readonly IconProvider _iconProvider;
        private readonly Dictionary<string, MenuDefinition> _menuDefinitions = new(StringComparer.Ordinal);
        private readonly Dictionary<string, IconDefinition> _iconDefinitions = new(StringComparer.Ordinal);
        /// <summary>
        /// Becomes true after the first merge, even one that held no menus; BuildMenuData throws
        /// until then.
        /// </summary>
        private bool _hasLoadedMenus = false;

        /// <summary>
        /// Concrete command types in discovery order, without duplicates; every lookup and
        /// instantiation walks this list.
        /// </summary>
        protected readonly List<Type> _allCommandTypes = new List<Type>();
        /// <summary>
        /// Mirrors _allCommandTypes for fast duplicate checks; it is created in
        /// RegisterCommandAssemblies, the only caller of AddCommandTypesFromAssembly, so it is set
        /// before that method uses it.
        /// </summary>
        private HashSet<Type> _hashSetLazy; // used to identify command types that we've already processed

        protected VenusCommandManagerBase(IconProvider iconProvider)
        {
            _iconProvider = iconProvider;
        }

        protected void LoadMenuConfigurationFromResource(Assembly assembly, string resourceName)
        {
            // The name must be the full manifest resource name; an unmatched name yields null,
            // which becomes an exception below.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new Exception($"Missing resource: {resourceName}");

            LoadMenuConfiguration(stream);
        }

        protected void LoadMenuConfiguration(Stream stream)
        {
            var menusAndIconsInfo = ReadMenusAndIconsConfigFile(stream);
            MergeMenuConfiguration(menusAndIconsInfo);
        }

        protected void LoadMenuConfiguration(string json)
        {
            var menusAndIconsInfo = ReadMenusAndIconsConfigFile(json);
            MergeMenuConfiguration(menusAndIconsInfo);
        }

        /// <summary>
        /// A later load overrides by id: loading menu "Main" twice keeps the second definition,
        /// while menus absent from the second load stay as they were. Null Menus or Icons sections
        /// are skipped.
        /// </summary>
        private void MergeMenuConfiguration(MenusAndIconsInfo info)
        {
            if (info.Menus != null)
            {
                foreach (var menu in info.Menus)
                {
                    _menuDefinitions[menu.MenuPrefixId] = menu;
                }
            }
            if (info.Icons != null)
            {
                foreach (var icon in info.Icons)
                {
                    _iconDefinitions[icon.Id] = icon;
                }
            }
            // Passes every icon accumulated so far, so icons from earlier loads are handed to the
            // provider again.
            RegisterIcons();
            _hasLoadedMenus = true;
        }

        private void RegisterIcons()
        {
            if(_iconProvider == null)
                return;
            if(_iconDefinitions.Count == 0)
                return;
            _iconProvider.RegisterIcons(_iconDefinitions.Values);
        }

        /// <summary>
        /// Scans the command base type's own assembly first, then the given assemblies in order;
        /// null entries are skipped and an assembly passed twice adds nothing new.
        /// </summary>
        protected void RegisterCommandAssemblies(Type commandBaseType, params Assembly[] assemblies)
        {
            if (commandBaseType == null)
            {
                throw new ArgumentNullException(nameof(commandBaseType));
            }

            if (_hashSetLazy == null)
            {
                _hashSetLazy = new HashSet<Type>();
            }

            AddCommandTypesFromAssembly(commandBaseType, Assembly.GetAssembly(commandBaseType));
            foreach (var asm in assemblies)
            {
                AddCommandTypesFromAssembly(commandBaseType, asm);
            }
        }

        private void AddCommandTypesFromAssembly(Type commandBaseType, Assembly assembly)
        {
            if (assembly == null)
            {
                return;
            }

            foreach (var type in assembly.GetTypes())
            {
                if (type.IsAbstract)
                    continue;

                // IsSubclassOf is true for direct and indirect subclasses but false for the base
                // type itself and for interfaces it implements.
                if (!type.IsSubclassOf(commandBaseType))
                {
                    continue;
                }

                // Add to HashSetLazy returns false if the item already exists,
                // in which case we don't add it to the ordered List.
                if (_hashSetLazy.Add(type))
                {
                    _allCommandTypes.Add(type);
                }
            }
        }

        /// <summary>
        /// Runs each discovered type's static constructor before registering it, in discovery
        /// order.
        /// </summary>
        protected void InitializeAllCommands()
        {
            foreach (var commandType in _allCommandTypes)
            {
                RuntimeHelpers.RunClassConstructor(commandType.TypeHandle);
                RegisterCommandAttribute.Register(commandType);
            }
        }

        /// <summary>
        /// Throws if no configuration has loaded or menuPrefixId is unknown. Commands are created
        /// fresh for every id in the resolved tree, including ids pulled in from inlined standalone
        /// menus.
        /// </summary>
        protected virtual MenuData BuildMenuData(string menuPrefixId, TInteractionManager interactionManager)
        {
            EnsureMenusLoaded();
            var menuDef = GetMenuDefinition(menuPrefixId);
            List<MenuItemDefinition> items = ResolveMenuItemSubItems(menuDef.Items);
            return new MenuData
            {
                MenuItems = items,
                Commands = GetCommandsForMenuItems(interactionManager, items),
                CommandShortcuts = interactionManager.GetCommandShortcuts()
            };
        }

        /// <summary>
        /// Only the menu's top-level items are searched for subMenuId, and only that item's own
        /// SubItems are resolved; an item without SubItems yields empty MenuItems and Commands even
        /// if a standalone menu shares its id.
        /// </summary>
        protected virtual MenuData BuildMenuData(string menuPrefixId, string subMenuId, TInteractionManager interactionManager)
        {
            EnsureMenusLoaded();
            var menuDef = GetMenuDefinition(menuPrefixId);
            var menuItemDef = GetMenuItemDefinition(menuDef, subMenuId);
            var items = ResolveMenuItemSubItems(menuItemDef.SubItems);
            return new MenuData
            {
                MenuItems = items,
                Commands = GetCommandsForMenuItems(interactionManager, items),
                CommandShortcuts = interactionManager.GetCommandShortcuts()
            };
        }

        private MenuDefinition GetMenuDefinition(string menuPrefixId)
        {
            if (_menuDefinitions.TryGetValue(menuPrefixId, out var menuDef))
            {
                return menuDef;
            }
            throw new Exception($"Menu definition not found: {menuPrefixId}");
        }

        protected MenuDefinition? GetMenuDefinitionOrNull(string menuPrefixId)
        {
            if (_menuDefinitions.TryGetValue(menuPrefixId, out var menuDef))
            {
                return menuDef;
            }
            return null;
        }

        /// <summary>
        /// The first top-level item whose Id is ordinally equal wins; nested items are not
        /// searched.
        /// </summary>
        private static MenuItemDefinition GetMenuItemDefinition(MenuDefinition menuDef, string id)
        {
            if (menuDef.Items == null)
                throw new Exception($"Menu definition {menuDef.MenuPrefixId} has no items");

            foreach (var item in menuDef.Items)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            throw new Exception($"Menu item {id} not found in {menuDef.MenuPrefixId}");
        }

        /// <summary>
        /// Collects ids from the unresolved items, so a standalone menu referenced by id adds only
        /// that id, not its own items.
        /// </summary>
        private Dictionary<string, CommandBase> GetCommandsForMenu(TInteractionManager interactionManager, MenuDefinition menuDef)
        {
            var commandIds = new List<string>();
            if (menuDef.Items != null)
            {
                foreach (var item in menuDef.Items)
                {
                    AddCommandIdsRecursively(item, commandIds);
                }
            }
            return GetCommandsById(interactionManager, commandIds);
        }

        private Dictionary<string, CommandBase> GetCommandsForMenuItems(TInteractionManager interactionManager, List<MenuItemDefinition> items)
        {
            var commandIds = new List<string>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    AddCommandIdsRecursively(item, commandIds);
                }
            }
            return GetCommandsById(interactionManager, commandIds);
        }

        /// <summary>
        /// Returns a new list, empty for null or empty input, so callers can change the list
        /// without touching the stored arrays.
        /// </summary>
        protected List<MenuItemDefinition> ResolveMenuItemSubItems(MenuItemDefinition[] items)
        {
            if (items == null || items.Length == 0)
            {
                return new();
            }
            var resolved = new List<MenuItemDefinition>();
            foreach (var item in items)
            {
                resolved.Add(ResolveMenuItemSubItems(item));
            }
            return resolved;
        }

        protected List<MenuItemDefinition> ResolveMenuItemSubItems(List<MenuItemDefinition> items)
        {
            return ResolveMenuItemSubItems(items?.ToArray());
        }

        /// <summary>
        /// Explicit SubItems take precedence over a standalone menu with the same id. A rewritten
        /// item copies only Id, ShowLabel and SubItems; a leaf that matches no menu definition is
        /// returned as the same instance.
        /// </summary>
        private MenuItemDefinition ResolveMenuItemSubItems(MenuItemDefinition item)
        {
            if (item.SubItems is { Length: > 0 })
            {
                return new MenuItemDefinition
                {
                    Id = item.Id,
                    ShowLabel = item.ShowLabel,
                    SubItems = ResolveMenuItemSubItems(item.SubItems).ToArray()
                };
            }

            // If this item refers to a standalone menu definition (like FontMenu),
            // inline its Items as sub-items.
            if (!string.IsNullOrEmpty(item.Id) && _menuDefinitions.TryGetValue(item.Id, out var menuDef))
            {
                return new MenuItemDefinition
                {
                    Id = item.Id,
                    ShowLabel = item.ShowLabel,
                    SubItems = ResolveMenuItemSubItems(menuDef.Items).ToArray()
                };
            }

            return item;
        }

        /// <summary>
        /// Cost grows with discovered types times requested ids, since List.Contains is linear.
        /// Duplicate ids are harmless, ids with no matching type are simply absent, and every call
        /// creates new instances keyed by their own Id.
        /// </summary>
        protected Dictionary<string, CommandBase> GetCommandsById(TInteractionManager interactionManager, List<String> commandIds)
        {
            var commands = new Dictionary<string, CommandBase>(StringComparer.Ordinal);
            if (commandIds == null || commandIds.Count == 0)
            {
                return commands;
            }
            foreach (var type in _allCommandTypes)
            {
                var typeId = CommandBase.GetId(type);
                if (commandIds.Contains(typeId))
                {
                    var command = CreateCommandInstance(interactionManager, type);
                    commands[command.Id] = command;
                }
            }

            return commands;
        }


        /// <summary>
        /// Preorder walk: an item's id is added before its children's. An item with a null or empty
        /// Id ends the walk for its whole subtree, so ids beneath it are never collected.
        /// </summary>
        private void AddCommandIdsRecursively(MenuItemDefinition item, List<string> commandIds)
        {
            if (string.IsNullOrEmpty(item.Id)) return;
            commandIds.Add(item.Id);
            if (item.SubItems == null || item.SubItems.Length == 0)
            {
                return;
            }
            foreach (var sub in item.SubItems)
            {
                AddCommandIdsRecursively(sub, commandIds);
            }
        }

        /// <summary>
        /// Requires a public constructor taking a single interaction manager argument; throws when
        /// none is found or the result is not a CommandBase. Subclasses can override to build
        /// commands differently.
        /// </summary>
        protected virtual CommandBase CreateCommandInstance(TInteractionManager interactionManager, Type commandType)
        {
            var ctor = commandType.GetConstructor(new[] { typeof(TInteractionManager) });
            if (ctor == null)
            {
                throw new Exception($"No constructor found for type {commandType.FullName}");
            }
            return ctor.Invoke(new object[] { interactionManager }) as CommandBase
                ?? throw new Exception($"Invalid command type: {commandType.FullName}");
        }

        /// <summary>
        /// One new instance per discovered type, in discovery order; one type lacking the required
        /// constructor makes the whole call throw.
        /// </summary>
        protected IReadOnlyCollection<CommandBase> InstantiateAllCommands(TInteractionManager interactionManager)
        {
            var commands = new List<CommandBase>();
            foreach (var type in _allCommandTypes)
            {
                commands.Add(CreateCommandInstance(interactionManager, type));
            }
            return commands;
        }

        private void EnsureMenusLoaded()
        {
            if (!_hasLoadedMenus)
            {
                throw new Exception("Menu configuration not loaded");
            }
        }
    }
}
