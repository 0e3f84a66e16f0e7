using Venus.Services;
using VulcanShared.Commands;
using WelreLio.Client;
using WelreLio.Core.FileSystem;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class KeyboardShortcutTests
{
    // The page's keyboard script reports a shortcut as "Cmd+Ctrl+Alt+Shift+Key" (the modifiers held, in
    // that order, and the key's configuration name); MainLayout looks the combination up in the bindings
    // the app loads from its default file, as the command manager writes that file at start.
    [Fact]
    public void ShortcutAsThePageReportsIt_FindsItsCommandInTheDefaultBindings()
    {
        var configuration = TestEnvironment.CreateConfiguration();
        var files = new ApplicationFilePathResolver(configuration, new CoreFilePathResolver(TestEnvironment.Platform, configuration));
        var manager = new VulcanCommandManager(new IconProvider(), files, TestEnvironment.Platform, new KeyboardShortcutMapper());
        manager.Initialize(typeof(global::Deku.Services.Commands.MainMenu.File.ManageEndpointsCommand).Assembly);
        using var stream = File.OpenRead(files.ResolveDefaultInputBindingsFilePath());
        var bindings = manager.GetInputBindingsFromConfig(stream);

        string[] CommandsFor(string combo)
        {
            var binding = VulcanCommandManager.GetInputBindingFromString(combo);
            return bindings.Where(b => b.Value.Contains(binding)).Select(b => b.Key).ToArray();
        }

        var primary = OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";
        Assert.Contains("MainMenu.Edit.Redo", CommandsFor(primary + "+Shift+Z"));
        Assert.Contains("View.ShowSearch", CommandsFor(primary + "+F"));
        Assert.DoesNotContain("MainMenu.Edit.Redo", CommandsFor(primary + "+Z"));
        Assert.Empty(CommandsFor("Shift+Z"));
        // Every default binding, written the way the page reports it, reads back as itself.
        Assert.All(bindings.Values.SelectMany(b => b), binding =>
            Assert.Equal(binding, VulcanCommandManager.GetInputBindingFromString(VulcanCommandManager.GetStringFromInputBinding(binding))));
    }
}
