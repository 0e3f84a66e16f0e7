/*
 * When tags are presented; Never is first and thus the default value.
 */
namespace WelreLio.Client;

public enum TagPresentPreferences
{
    Never,
    OnHover,
    Always
}
