/*
 * Plain data holders for the sales API's response payloads: each class is a bag of auto-properties
 * with no validation. SalesApiResponse_Root gathers them into one envelope whose sections (user,
 * subscriptions, orders, sales records, affiliates, products, ownership rows) sit side by side.
 * Only two members compute anything: SkusAsString joins a record's SKUs and IsSuccess reads the
 * result flag. Nearly every date is kept as a raw string rather than parsed here.
 */
namespace WelreLio.Cloud.Core;

/// <summary>
/// Dates such as expiration, creditCardExp, lastModified and created stay strings, so callers must
/// parse them before comparing or sorting; a lexical compare is not a date compare.
/// </summary>
public class SalesApiResponse_Subscription
{
   public int subscriptionId { get; set; }
   public int userId { get; set; }
   public string expiration { get; set; }
   public string creditCardExp { get; set; }
   public string payProfileId { get; set; }
   public int licenses { get; set; }
   public string sku { get; set; }
   public string lastModified { get; set; }
   public int productId { get; set; }
   public string email { get; set; }
   public string status { get; set; }
   /// <summary>
   /// Nullable so a subscription with no upgrade target can be told apart from one pointing at id
   /// 0.
   /// </summary>
   public int? upgradedTo { get; set; }
   public string created { get; set; }
   public string notes { get; set; }
}

public class SalesApiResponse_OrderProduct
{
   public int itemId { get; set; }
   public int orderItemId { get; set; }
   public string key { get; set; }
   public string firstName { get; set; }
   public string lastName { get; set; }
   public string email { get; set; }
   public int type { get; set; }
   public string sku { get; set; }
   public string os { get; set; }
   public double price { get; set; }
   public int userId { get; set; }
   public bool isUpgraded { get; set; }
   public int quantity { get; set; }
}

public class SalesApiResponse_Product
{
   public int productId { get; set; }
   public string name { get; set; }
   public string sku { get; set; }
   public int type { get; set; }
   public double price { get; set; }
   public double renewalPrice { get; set; }
}

public class SalesApiResponse_Order
{
   public int orderId { get; set; }
   public long referenceId { get; set; }
   public int quantity { get; set; }
   public double total { get; set; }
   public string datePurchased { get; set; }
   public string notes { get; set; }
   public string soldBy { get; set; }
   public bool isReconciled { get; set; }
   public List<SalesApiResponse_OrderProduct> orderProducts { get; set; }
}

public class SalesApiResponse_User
{
   public int userId { get; set; }
   public string firstName { get; set; }
   public string lastName { get; set; }
   public string email { get; set; }
   public string homePhone { get; set; }
   public string businessPhone { get; set; }
   public string address1 { get; set; }
   public string address2 { get; set; }
   public string city { get; set; }
   public string state { get; set; }
   public string zip { get; set; }
   public string country { get; set; }
   public string lastDownload { get; set; }
   public int emailCorporateSol { get; set; }
   public int emailPreference { get; set; }
   public string title { get; set; }
   public string companyName { get; set; }
   public string dateCreated { get; set; }
   /// <summary>
   /// Nullable like upgradedTo: null means no linked value, which is distinct from 0.
   /// </summary>
   public int? wbUserId { get; set; }
   public int marketingCampaignId { get; set; }
}

public class SalesApiResponse_Affiliate
{
   public int AffiliateId { get; set; }
   public string Name { get; set; }
   public string Email { get; set; }
   public string RedirectUrl { get; set; }
}

public class SalesApiResponse_CardDetails
{
   public string cardNumber { get; set; }
   public string expiration { get; set; }
}

public class SalesApiResponse_SalesRecord
{
   public int userId { get; set; }
   public int orderId { get; set; }
   public string firstName { get; set; }
   public string lastName { get; set; }
   public string email { get; set; }
   public string country { get; set; }
   public string city { get; set; }
   public string state { get; set; }
   public string homePhone { get; set; }
   public string businessPhone { get; set; }
   public string title { get; set; }
   public string company { get; set; }
   public string referenceId { get; set; }
   public int quantity { get; set; }
   public double total { get; set; }
   public List<string> skus { get; set; }
   public string datePurchased { get; set; }
   public string notes { get; set; }
   public string affiliateReseller { get; set; }
   public int affiliateType { get; set; }
   /// <summary>
   /// Held as an int, so leading zeros are lost: a card ending 0042 reads back as 42, and it must
   /// be formatted with four digits when shown.
   /// </summary>
   public int lastFourDigits { get; set; }
   public string authCode { get; set; }
   public int marketingCampaignId { get; set; }

   /// <summary>
   /// Drops repeated SKUs before joining with a comma and space: skus of ["A", "B", "A"] give "A,
   /// B", and an empty list gives an empty string. A null skus list makes Distinct throw, so the
   /// list must be set before this is read.
   /// </summary>
   public string SkusAsString => string.Join(", ", skus.Distinct());
}

public class SalesApiResponse_AppStorePurchaseOwnership
{
   public string OriginalTransactionId { get; set; }
   public int UserId { get; set; }
   public string UserEmail { get; set; }
   public string Source { get; set; }
   /// <summary>
   /// The one date in these models typed as DateTime instead of a string, so callers need not parse
   /// it.
   /// </summary>
   public DateTime UpdatedAt { get; set; }
   public int? PreviousUserId { get; set; }
   public string PreviousUserEmail { get; set; }
   public string PreviousSource { get; set; }
}

/// <summary>
/// An instance built without data leaves every section null and totalRecords at 0, so readers
/// should null-check the section they expect before using it.
/// </summary>
public class SalesApiResponse_Root
{
   public SalesApiResponse_User user { get; set;}

   public List<SalesApiResponse_Subscription> s { get; set; }

   public SalesApiResponse_Subscription subscriptionInfo { get; set; }

   public SalesApiResponse_CardDetails dt { get; set; }
   
   public List<SalesApiResponse_SalesRecord> salesRecords { get; set; }

   public int totalRecords { get; set; }

   public List<SalesApiResponse_Order> orderrecords { get; set; }

   public List<SalesApiResponse_Affiliate> affiliates { get; set; }

   public List<SalesApiResponse_Product> products { get; set; }

   public List<SalesApiResponse_AppStorePurchaseOwnership> rows { get; set; }

   public string result { get; set; }

   public List<string> errors { get; set; }

   /// <summary>
   /// Exact, case-sensitive match: "Success" or a null result both read as failure, whatever errors
   /// holds.
   /// </summary>
   public bool IsSuccess => result == "success";
}
