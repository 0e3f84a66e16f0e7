using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Deku.Tests.Search;

public class IndexBackupRouteTests
{
    /// <summary>The router, given the assemblies the app's Routes gives it, reaches the index backup page.</summary>
    [Fact]
    public async Task IndexBackupAddress_ReachesTheIndexBackupPage()
    {
        await using var context = new BunitContext();
        context.Services.GetRequiredService<NavigationManager>().NavigateTo("/indexbackup");

        var router = context.Render<Router>(parameters => parameters
            .Add(r => r.AppAssembly, typeof(MauiProgram).Assembly)
            .Add(r => r.AdditionalAssemblies, new[] { typeof(global::Deku.Services.Controls.ErrorPage).Assembly })
            .Add(r => r.Found, routeData => builder => builder.AddContent(0, routeData.PageType.FullName))
            .Add(r => r.NotFound, builder => builder.AddContent(0, "not found")));

        Assert.Equal(typeof(global::Deku.Pages.IndexBackupPage).FullName, router.Markup);
    }
}
