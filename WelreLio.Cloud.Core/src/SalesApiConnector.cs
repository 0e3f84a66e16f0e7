using WelreLio.Core.Response;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Stand-in for the connector to the sales back office (subscriptions, cards, app store purchase
/// records), which is not reachable here: every call answers unpaid/unavailable, so no purchase,
/// card or subscription change is ever confirmed and no purchase is attributed to a user.
/// </summary>
public class SalesApiConnector
{
    private const string NOT_AVAILABLE = "The sales service is not available.";

    /// <summary>
    /// Card number and expiration (MMYY) of the subscription's card; always an error here.
    /// </summary>
    public Task<GenericResponse<Tuple<string, string>>> GetCardDetailsAsync(int subscriptionId)
    {
        return Task.FromResult(Response<GenericResponse<Tuple<string, string>>>.CreateError(NOT_AVAILABLE));
    }

    public Task<BasicResponse> CancelSubscriptionAsync(int subscriptionId)
    {
        return Task.FromResult(Response<BasicResponse>.CreateError(NOT_AVAILABLE));
    }

    public Task<BasicResponse> UpdateCreditCardAsync(int subscriptionId, string cardNumber, int month, int year, string cvc)
    {
        return Task.FromResult(Response<BasicResponse>.CreateError(NOT_AVAILABLE));
    }

    public Task<BasicResponse> HandleThirdPartyPurchasesAsync(string emailAddress, List<ThirdPartyPurchase> purchases)
    {
        return Task.FromResult(Response<BasicResponse>.CreateError(NOT_AVAILABLE));
    }

    public Task<BasicResponse> SetAppStorePurchaseOwnershipAsync(string originalTransactionId, string emailAddress, string source)
    {
        return Task.FromResult(Response<BasicResponse>.CreateError(NOT_AVAILABLE));
    }

    public Task<BasicResponse> SetAppStorePurchaseOwnershipIfMissingAsync(string originalTransactionId, string emailAddress, string source)
    {
        return Task.FromResult(Response<BasicResponse>.CreateError(NOT_AVAILABLE));
    }

    /// <summary>
    /// No purchase is known to belong to anyone: null.
    /// </summary>
    public Task<string?> GetUserEmailByOriginalTransactionIdAsync(string originalTransactionId)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<string?> GetUserEmailByTransactionIdAsync(string transactionId)
    {
        return Task.FromResult<string?>(null);
    }
}
