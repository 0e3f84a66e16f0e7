/*
 * Kind of message of the day: Info 0, the default, or Warning 1.
 */
namespace WelreLio.Core.Model
{
    public enum MotdType
    {
        Info,
        Warning
    }
}
