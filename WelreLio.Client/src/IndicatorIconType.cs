/*
 * Indicator icon kinds; Undefined is first, so it is the default value.
 */
namespace WelreLio.Client;

public enum IndicatorIconType
{
    Undefined,
    Private,
    Notes,
    Event
}
