/*
 * Areas that can hold focus, with None meaning no area.
 */
namespace Venus.Model
{
    public enum FocusedArea
    {
        None,
        Toolbar,
        Plex,
        ContentAreaNotes,
        ContentAreaProperties
    }
}
