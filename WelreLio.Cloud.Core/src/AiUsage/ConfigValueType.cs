/*
 * Closed set of value kinds for a configuration entry, stored as integers.
 */
namespace WelreLio.Cloud.Core.AiUsage
{
    public enum ConfigValueType                 { String = 0, Long = 1, Decimal = 2, Boolean = 3 }
}
