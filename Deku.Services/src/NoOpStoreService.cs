using VulcanShared.Model;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>
/// Store service for a build without an app store: nothing can be bought or restored, no product
/// is offered and the device holds no purchase data, so every answer is "unpaid".
/// </summary>
public class NoOpStoreService : IStoreService
{
    public Task<bool> PurchaseAsync(WelreLioSku sku, Guid userId) => Task.FromResult(false);

    public Task<bool> RestorePurchasesAsync(Guid userId) => Task.FromResult(false);

    public Task<ProductDetails> GetProductDetailsAsync(WelreLioSku sku) => Task.FromResult<ProductDetails>(null!);

    public Task<AppPurchasesData> GetAppPurchasesDataAsync(bool forceRefresh = false) => Task.FromResult<AppPurchasesData>(null!);

    public Task FinishPendingPurchasesAsync() => Task.CompletedTask;
}
