/*
 * Search scopes to choose from; All is first and thus the default value.
 */
namespace WelreLio.Client;

public enum SearchKinds
{
    All,
    ThoughtsTypes,
    Tags,
    AllExceptLinksAndEvents
}
