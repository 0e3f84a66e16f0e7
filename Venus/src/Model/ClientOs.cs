/*
 * Client operating systems distinguished: Android, iOS, everything else Other.
 */
namespace Venus.Model
{
    public enum ClientOs
    {
        Other,
        Android,
        iOS
    }
}
