/*
 * Where a notes icon appears, if at all; Hide is the default value.
 */
namespace WelreLio.Client;

public enum NotesShowIcon
{
    Hide,
    Above,
    Below,
    Inline
}
