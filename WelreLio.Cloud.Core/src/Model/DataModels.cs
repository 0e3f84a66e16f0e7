/*
 * Newtonsoft.Json shapes for a receipt-verification response from Apple. Each property binds the
 * snake_case JSON field named in its JsonProperty attribute. Dates, quantities and flags are kept
 * as raw strings for callers to convert. Purchases appear both under the receipt and in the
 * top-level latest list, using one AppleInAppPurchase type for both.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
 
namespace WelreLio.Cloud.Core.Model;
 
public class AppleReceiptValidationResponse
{
    [JsonProperty("status")]
    public int Status { get; set; }
 
    [JsonProperty("receipt")]
    public AppleReceipt Receipt { get; set; }
 
    /// <summary>
    /// Same item type as AppleReceipt.InAppPurchases, so one routine can read either list.
    /// </summary>
    [JsonProperty("latest_receipt_info")]
    public List<AppleInAppPurchase> LatestReceiptInfo { get; set; }
 
    [JsonProperty("latest_receipt")]
    public string LatestReceipt { get; set; }
 
    [JsonProperty("environment")]
    public string Environment { get; set; }
}
 
public class AppleReceipt
{
    [JsonProperty("bundle_id")]
    public string BundleId { get; set; }
 
    [JsonProperty("application_version")]
    public string ApplicationVersion { get; set; }
 
    [JsonProperty("receipt_creation_date")]
    public string ReceiptCreationDate { get; set; }
 
    [JsonProperty("in_app")]
    public List<AppleInAppPurchase> InAppPurchases { get; set; }
}
 
public class AppleInAppPurchase
{
    [JsonProperty("product_id")]
    public string ProductId { get; set; }
 
    [JsonProperty("transaction_id")]
    public string TransactionId { get; set; }
 
    [JsonProperty("original_transaction_id")]
    public string OriginalTransactionId { get; set; }
 
    /// <summary>
    /// Raw text; AppleDateParser.ParseAppleDate turns strings in the 'yyyy-MM-dd HH:mm:ss Etc/GMT'
    /// form into UTC, and yields default for null or empty.
    /// </summary>
    [JsonProperty("purchase_date")]
    public string PurchaseDate { get; set; }
 
    [JsonProperty("original_purchase_date")]
    public string OriginalPurchaseDate { get; set; }
 
    [JsonProperty("quantity")]
    public string Quantity { get; set; }
 
    [JsonProperty("expires_date")]
    public string ExpiresDate { get; set; }
 
    [JsonProperty("is_trial_period")]
    public string IsTrialPeriod { get; set; }
 
    [JsonProperty("is_in_intro_offer_period")]
    public string IsInIntroOfferPeriod { get; set; }
 
    [JsonProperty("cancellation_date")]
    public string CancellationDate { get; set; }
 
    [JsonProperty("app_account_token")]
    public string AppAccountToken { get; set; }
}
