/*
 * Access filter for reports, numbered 1 to 3, so the default 0 is none.
 */
namespace WelreLio.Core.Model
{
    public enum ReportThoughtAccessType
    {
        All = 1,
        Public = 2,
        Private = 3,
    }
}
