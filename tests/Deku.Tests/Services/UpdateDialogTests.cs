using Bunit;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Services;

public class UpdateDialogTests
{
    // A paid update offered by the automatic check: ticking "Only show free updates" keeps the free
    // updates coming, and clearing the box again restores the automatic checks as they were.
    [Fact]
    public async Task PaidUpdateOptOutTickedThenCleared_KeepsAutomaticChecks()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var settings = context.Services.GetRequiredService<DekuStateManager>().AppStateSettings;
        settings.AutoUpdateCheck = AutoUpdateCheck.Always;
        var dialog = context.Render<UpdateDialog>();
        await dialog.InvokeAsync(() =>
        {
            dialog.Instance.Setup(new Version(2, 0), "Update", "Notes", "Learn more", false, true, () => Task.CompletedTask);
            dialog.Instance.Show();
        });

        // The click reaches the dialog through the renderer, which the release notes' render may hold.
        dialog.WaitForElement("input[type=checkbox]").Click();
        dialog.WaitForAssertion(() => Assert.Equal(AutoUpdateCheck.FreeUpdatesOnly, settings.AutoUpdateCheck));
        dialog.Find("input[type=checkbox]").Click();
        dialog.WaitForAssertion(() => Assert.Equal(AutoUpdateCheck.Always, settings.AutoUpdateCheck));
    }
}
