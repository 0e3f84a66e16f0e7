/*
 * Works out health labels for a server status widget from injected services: database connection
 * count, brain context count, search tracker state, event bus subscription health, this process's
 * private memory, and monthly active users against a limit. RefreshStatusDataAsync overwrites the
 * string status fields, and GetColorClass turns any label into a CSS color class. InitializeAsync
 * refreshes once and then records the ARRAffinity cookie. UpdateAsync refreshes again and calls
 * StateHasChanged so the component re-renders with the new values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Search;

namespace VulcanShared.Controls;

public partial class ServerHealthWidget
{
    [Inject] private IExternalAuthMauService MauService { get; set; } = null!;
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;
    [Inject] private CoreConfiguration CoreConfiguration { get; set; } = null!;
    [Inject] private EventBus EventBus { get; set; } = null!;
    [Inject] private BrainDataManager BrainDataManager { get; set; } = null!;
    [Inject] private IBrainDataConnectionManager BrainDataConnectionManager { get; set; } = null!;
    [Inject] private SearchStatusTracker SearchStatusTracker { get; set; } = null!;

    /// <summary>
    /// Each label starts as the loading marker "...", which GetColorClass colors as a warning
    /// because it is neither Good nor Bad.
    /// </summary>
    private string _databaseStatus = "...";
    private string _searchStatus = "...";
    private string _cacheStatus = "...";
    private string _eventBusStatus = "...";
    private string _memoryStatus = "...";
    private string _mauStatus = "...";
    private string _memoryInfo = "";
    private string? _affinityCookie;
    private int _mauCount;

    private static class Status
    {
        public const string Good = "Good";
        public const string Ok = "Ok";
        public const string Bad = "Bad";
        public const string Loading = "...";
        
        public static readonly HashSet<string> GoodValues = new() { Good };
        public static readonly HashSet<string> BadValues = new() { Bad };
    }

    private const string GoodColorClass = "text-vapp-accent-success";
    private const string BadColorClass = "text-vapp-accent-danger";
    private const string OkColorClass = "text-vapp-accent-warning";

    /// <summary>
    /// Text containing "Error" or "Failed" is checked first, so it goes red even though it is not
    /// the Bad label; anything not Good or Bad, including Ok and "...", gets the warning class.
    /// </summary>
    private string GetColorClass(string status) =>
        status.Contains("Error") || status.Contains("Failed") ? BadColorClass :
        Status.GoodValues.Contains(status) ? GoodColorClass :
        Status.BadValues.Contains(status) ? BadColorClass :
        OkColorClass;

    public async Task UpdateAsync()
    {
        await RefreshStatusDataAsync();
        StateHasChanged();
    }

    protected override async Task InitializeAsync()
    {
        await RefreshStatusDataAsync();
        
        if (HttpContextAccessor.HttpContext != null)
        {
            // The request's ARRAffinity cookie value is kept, or fallback text when the request
            // has no such cookie.
            _affinityCookie = HttpContextAccessor.HttpContext.Request.Cookies["ARRAffinity"] ?? "No ARRAffinity cookie found";
        }
        else
        {
            _affinityCookie = "HttpContext is unavailable";
        }
    }

    private async Task RefreshStatusDataAsync()
    {
        // Below 25 connections is Good, 25 to 74 is Ok, and 75 or more is Bad; for example, 30
        // connections gives Ok.
        _databaseStatus = BrainDataConnectionManager.ConnectionCount < 25 ? Status.Good :
                          BrainDataConnectionManager.ConnectionCount < 75 ? Status.Ok :
                          Status.Bad;

        // The same three bands apply to brain contexts, split at 250 and 500.
        _cacheStatus = BrainDataManager.BrainContextCount < 250 ? Status.Good :
                       BrainDataManager.BrainContextCount < 500 ? Status.Ok :
                       Status.Bad;

        // Any tracker state other than Working or PossiblyWorking reports Bad.
        _searchStatus = SearchStatusTracker.CurrentStatus == SearchStatusTracker.Status.Working ? Status.Good :
                        SearchStatusTracker.CurrentStatus == SearchStatusTracker.Status.PossiblyWorking ? Status.Ok :
                        Status.Bad;
        
        _eventBusStatus = EventBus.IsSubscriptionHealthy ? Status.Good : Status.Bad;
        
        // Integer division by 1,000,000 gives decimal megabytes and drops the remainder, so
        // 3,999,999,999 bytes becomes 3,999 and is still Good.
        var memory = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64 / 1_000_000;
        _memoryStatus = memory < 4_000 ? Status.Good :
                        memory < 7_000 ? Status.Ok :
                        Status.Bad;
        _memoryInfo = $"Private Memory: {memory:N0} MB";

        var mauLimit = MauService.Limit;
        
        // A limit of zero or less skips the fetch and reports Good with a count of 0.
        if (mauLimit > 0)
        {
            _mauCount = await MauService.GetCurrentMauAsync();
            // The cast avoids integer division: 850 of 1000 gives 0.85, which is Ok, while 990
            // gives 0.99, which is Bad.
            var mauUsage = (double)_mauCount / mauLimit;
            _mauStatus = mauUsage < 0.8 ? Status.Good :
                         mauUsage < 0.99 ? Status.Ok :
                         Status.Bad;
        }
        else
        {
            _mauCount = 0;
            _mauStatus = Status.Good;
        }
    }
}
