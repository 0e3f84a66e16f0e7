/*
 * Abstracts an embedded web view for Blazor. Render produces the view's RenderFragment, the
 * history and Navigate members drive it, and two settable callbacks carry navigation.
 * OnNavigatingEvent is an async Func taking the page about to load, while OnNavigatedEvent is a
 * plain EventHandler that reports the finished load with its WebNavigationResult.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace VulcanShared.Services;

public interface IWebEmbedRenderer
{
    /// <summary>
    /// ignoreOverlay is false when omitted.
    /// </summary>
    RenderFragment Render(string source, string classes, string style, bool ignoreOverlay = false);
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    void GoBack();
    void GoForward();
    void Reload();
    void Navigate(string url);

    EventHandler<WebNavigatedEventArgs> OnNavigatedEvent { get; set; }
    Func<object, WebNavigatingEventArgs, Task> OnNavigatingEvent { get; set; }
    void SetHidden(bool hidden);
    void Dispose();
}

public enum WebNavigationEvent
{
    /// <summary>
    /// NewPage is pinned at 0, so BackForward, Refresh and Other take 1, 2 and 3.
    /// </summary>
    NewPage = 0,
    BackForward,
    Refresh,
    Other
};

/// <summary>
/// No values are given, so Success through Cancel take 0 to 3 in declaration order.
/// </summary>
public enum WebNavigationResult
{
    Success,
    Failure,
    Timeout,
    Cancel
}

/// <summary>A page of an embedded web view finished loading (or failed to).</summary>
public class WebNavigatedEventArgs : EventArgs
{
    public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, string url, WebNavigationResult result)
    {
        NavigationEvent = navigationEvent;
        Url = url;
        Result = result;
    }

    public WebNavigationEvent NavigationEvent { get; }

    public string Url { get; }

    public WebNavigationResult Result { get; }
}

/// <summary>An embedded web view is about to load a page.</summary>
public class WebNavigatingEventArgs : EventArgs
{
    public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, string url)
    {
        NavigationEvent = navigationEvent;
        Url = url;
    }

    public WebNavigationEvent NavigationEvent { get; }

    public string Url { get; }
}
