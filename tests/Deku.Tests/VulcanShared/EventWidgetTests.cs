using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Pages.BrainView;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class EventWidgetTests
{
    // A timed event shows one date when it starts and ends on the same day; one that ends the next
    // day shows, on its first day, that it continues.
    [Fact]
    public async Task TimedEvent_ShowsOneDateWithinADay_AndContinuesWhenItEndsTheNextDay()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.UseServiceProviderFactory(services => services.BuildServiceProvider(validateScopes: false));
        await Tabs.LoadingPageTabTests.RegisterAppServicesAsync(context.Services);
        var day = new DateTime(2026, 3, 3, 0, 0, 0, DateTimeKind.Local);
        var meeting = CalendarEvent.CreateNew(Guid.NewGuid(), Guid.NewGuid());
        (meeting.Summary, meeting.LocalStartDateTime, meeting.LocalEndDateTime) = ("Meeting", day.AddHours(9), day.AddHours(10));
        var trip = CalendarEvent.CreateNew(Guid.NewGuid(), Guid.NewGuid());
        (trip.Summary, trip.LocalStartDateTime, trip.LocalEndDateTime) = ("Trip", day.AddHours(9), day.AddDays(1).AddHours(12));

        var dated = context.Render<EventWidget>(p => p.Add(w => w.Event, meeting).Add(w => w.ShowEventDate, true));
        var listed = context.Render<EventWidget>(p => p.Add(w => w.Event, trip).Add(w => w.CurrentDate, day));

        Assert.DoesNotContain(" - ", dated.FindAll("div").Single(d => d.ClassName == "text-xs text-vapp-text-muted").TextContent);
        Assert.NotEmpty(listed.FindAll("i.fa-chevron-right"));
    }
}
