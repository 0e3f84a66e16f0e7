namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Numbers match those returned by the sales API; keep them aligned with it.
    /// </summary>
    public enum SalesApiResponse_ProductType
    {
        /// <summary>
        /// An old-style perpetual license for WelreLio Desktop. No aliases. No TeamBrain or Cloud Sync. NOT CURRENTLY SUPPORTED.
        /// </summary>
        TYPE_PERSONALBRAIN_DESKTOP = 1,

        /// <summary>
        /// A subscription to WelreLio Cloud for an individual.
        /// </summary>
        TYPE_WEBBRAIN_SUBSCRIPTION = 2,

        /// <summary>
        /// A subscription to WelreLio Cloud with accompanying payment.
        /// </summary>
        TYPE_WEBBRAIN_SUBSCRIPTIONPAYMENT = 3,

        /// <summary>
        /// A New-style perpetual license for Windows/Mac. Provides local-only licenses with no cloud or TeamBrain support. NOT CURRENTLY SUPPORTED.
        /// </summary>
        TYPE_WELRELIO_PERPETUAL = 4
    }
}
