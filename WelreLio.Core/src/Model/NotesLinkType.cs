/*
 * Kind of link found in notes text, from web and thought links to broken links and login commands;
 * WebLink is 0, the default.
 */
namespace WelreLio.Core.Model
{
    public enum NotesLinkType
    {
        WebLink                 = 0,
        ThoughtLink             = 1,
        BrainAndThoughtLink     = 2,
        BrokenLink              = 3,
        CommandLogin            = 4,
        CommandLoginBrainsList  = 5,
        CommandLoginBrainsListHere = 6
    }
}
