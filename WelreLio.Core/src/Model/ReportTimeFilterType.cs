/*
 * Which date a report filters on; None is 0 and the default.
 */
namespace WelreLio.Core.Model
{
    public enum ReportTimeFilterType
    {
        None = 0,
        Modified = 1,
        Created  = 2,
        Event    = 3,
    }
}
