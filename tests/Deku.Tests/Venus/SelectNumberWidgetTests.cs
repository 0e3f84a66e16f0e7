using System.Globalization;
using Bunit;
using Venus.Controls;
using Xunit;

namespace Deku.Tests.Venus;

public class SelectNumberWidgetTests
{
    // In a culture that groups thousands with a period, a number typed as it is shown is taken.
    [Fact]
    public async Task NumberTypedWithTheCulturesGroupSeparator_IsSelected()
    {
        await Core.LocalizationTests.Initialized;
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            await using var context = await TestEnvironment.CreateVenusContextAsync();
            var selected = new List<int>();
            var widget = context.Render<SelectNumberWidget>(p => p
                .Add(w => w.SelectedNumber, 1234)
                .Add(w => w.OnNumberSelected, number => selected.Add(number)));

            widget.Find("input").Input("2.500");
            widget.Find("input").Blur();

            Assert.Equal([2500], selected);
            Assert.Equal("2.500", widget.Find("input").GetAttribute("value"));
            Assert.DoesNotContain("text-vapp-accent-danger", widget.Find("input").ClassName);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
