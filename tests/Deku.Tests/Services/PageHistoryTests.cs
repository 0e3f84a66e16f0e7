using Deku.Services;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using Xunit;

namespace Deku.Tests.Services;

public class PageHistoryTests
{
    private sealed class TestNavigationManager : NavigationManager
    {
        public TestNavigationManager() => Initialize("http://app/", "http://app/");

        protected override void NavigateToCore(string uri, NavigationOptions options)
        {
            Uri = ToAbsoluteUri(uri).ToString();
            HistoryEntryState = options.HistoryEntryState;
            NotifyLocationChanged(false);
        }
    }

    [Fact]
    public void BackAndForward_WalkTheTabsHistory_AndANewNavigationClearsForward()
    {
        var navigation = new TestNavigationManager();
        var history = new PageHistory(navigation, new TabState(Guid.NewGuid()));
        foreach (var page in new[] { "/a", "/b", "/c" })
            navigation.NavigateTo(page);

        Assert.True(history.CanGoBack());
        Assert.False(history.CanGoForward());

        history.GoBack();
        Assert.Equal("http://app/b", navigation.Uri);
        Assert.True(history.CanGoForward());

        history.GoForward();
        Assert.Equal("http://app/c", navigation.Uri);

        history.GoBack();
        navigation.NavigateTo("/d");
        Assert.False(history.CanGoForward());

        navigation.NavigateTo("/e", new NavigationOptions { HistoryEntryState = "replace-history-entry" });
        history.GoBack();
        Assert.Equal("http://app/b", navigation.Uri);
    }
}
