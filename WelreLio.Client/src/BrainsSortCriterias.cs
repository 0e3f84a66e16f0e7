/*
 * Selects whether brain lists are ordered by last access or by name.
 */
namespace WelreLio.Client
{
    public enum BrainsSortCriterias
    {
        LastAccessed,
        Name
    }
}
