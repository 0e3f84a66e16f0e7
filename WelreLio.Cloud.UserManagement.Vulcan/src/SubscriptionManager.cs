// Stands in for the payment provider's subscription service (not served here): it voids
// nothing and always answers that the subscription could not be voided.
namespace WelreLio.Cloud.UserManagement.Vulcan;

/// <summary>
/// Subscriptions of licence groups at the payment provider.
/// </summary>
public class SubscriptionManager
{
    /// <summary>Voids the subscription at the payment provider; (false, why) when it was not voided.</summary>
    public Task<(bool success, string message)> VoidSubscriptionAsync(int subscriptionId) =>
        Task.FromResult((false, $"Subscription {subscriptionId} was not voided: no payment provider is available."));
}
