using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Interface for in-app purchase services
/// </summary>
public interface IStoreService
{
    /// <summary>
    /// Purchase a product and sync with backend
    /// </summary>
    Task<bool> PurchaseAsync(WelreLioSku sku, Guid userId);
    
    /// <summary>
    /// Restore previous purchases and sync with backend
    /// </summary>
    Task<bool> RestorePurchasesAsync(Guid userId);
    
    /// <summary>
    /// Get product details for localized pricing
    /// </summary>
    Task<ProductDetails> GetProductDetailsAsync(WelreLioSku sku);
    
    /// <summary>
    /// Get all app purchases data (cached)
    /// </summary>
    Task<AppPurchasesData> GetAppPurchasesDataAsync(bool forceRefresh = false);
    
    /// <summary>
    /// Finish any pending purchases that haven't been properly acknowledged
    /// This handles cases where the app restarted before finishing a purchase
    /// </summary>
    Task FinishPendingPurchasesAsync();
}
