namespace WelreLio.Cloud.Core;

/// <summary>
/// Monthly active users of the external auth provider, against the configured budget.
/// </summary>
public interface IExternalAuthMauService
{
    int Limit { get; }
    Task<int> GetCurrentMauAsync();
    Task<bool> IsOverBudgetAsync();
}
