using WelreLio.Core.Model;

namespace VulcanShared.Model;

/// <summary>A subscription product as the platform's app store offers it.</summary>
public class ProductDetails
{
    /// <summary>The price as the store formats it for the user's region.</summary>
    public string PriceString { get; set; } = "";

    public decimal Price { get; set; }
}

/// <summary>The store's purchase records on this device, sent as is to the server to claim.</summary>
public class AppPurchasesData
{
    public string Data { get; set; } = "";

    public OsType OsType { get; set; }
}
