/*
 * Converts a menu item tree to and from MenuItemDefinition, recursing through SubItems so every
 * nested level maps one to one; a null SubItems stays null in both directions.
 */
using Venus;

namespace VulcanShared.Model
{
    public class CustomMenuItemDefinition
    {
        public string Id { get; set; } = string.Empty;

        public List<CustomMenuItemDefinition>? SubItems { get; set; }

        /// <summary>
        /// Sub-items become an array here and a list in the reverse conversion.
        /// </summary>
        public MenuItemDefinition ToMenuItemDefinition()
        {
            return new MenuItemDefinition
            {
                Id = Id,
                SubItems = SubItems?.Select(s => s.ToMenuItemDefinition()).ToArray()
            };
        }

        public static CustomMenuItemDefinition FromMenuItemDefinition(MenuItemDefinition item)
        {
            return new CustomMenuItemDefinition
            {
                Id = item.Id,
                SubItems = item.SubItems?.Select(FromMenuItemDefinition).ToList()
            };
        }
    }
}
