/*
 * Store-neutral record of one app-store purchase, holding parsed dates and a StoreType naming the
 * store and whether it was sandbox.
 */
namespace WelreLio.Cloud.Core.Model;
 
public class ThirdPartyPurchase
{
    public DateTime PurchaseDate { get; set; }
    public DateTime ExpirationDate { get; set; }
    public DateTime? CancellationDate { get; set; }
 
    public string TransactionId { get; set; }
    public string OriginalTransactionId { get; set; }
    public string ProductId { get; set; }
 
    public StoreType Store { get; set; }
    public string AccountToken { get; set; }
 
    public enum StoreType
    {
        /// <summary>
        /// Zero value, so an unset Store reads Undefined.
        /// </summary>
        Undefined,
        Apple,
        Google,
        AppleSandbox,
        GoogleSandbox
    }
}
