using Newtonsoft.Json;
using Venus.Services;
using WelreLio.Client.AI.Tooling.BrainTools;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Start;

/// <summary>
/// The files the app reads from its package and its assemblies, read the way the app reads them.
/// </summary>
public class BundledResourcesTests
{
    // App package files lie beside the program (the device stand-in opens them from there).
    private static Stream OpenAppPackageFile(string name) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));

    [Fact]
    public async Task FontAwesomeCatalog_ReadsThePackagedCss_WithEveryConfiguredCommandIcon()
    {
        FontAwesomeIconCatalog.Reset();
        await using (var stream = OpenAppPackageFile("fontawesome-all.css"))
        {
            await FontAwesomeIconCatalog.InitializeFromStreamAsync(stream);
        }

        Assert.True(FontAwesomeIconCatalog.IconCount > 1000);
        Assert.True(FontAwesomeIconCatalog.IsBrandIcon("github"));
        Assert.False(FontAwesomeIconCatalog.IsBrandIcon("house"));
        Assert.DoesNotContain("spin", FontAwesomeIconCatalog.Icons);

        // Toolbar commands show these icons alone: each must be a free icon of the shipped css.
        using var config = typeof(global::VulcanShared.Commands.VulcanCommandManager).Assembly.GetManifestResourceStream("VulcanShared.Resources.MenusAndIconsConfig.json")!;
        var icons = JsonConvert.DeserializeObject<global::Venus.MenusAndIconsInfo>(new StreamReader(config).ReadToEnd()).Icons;
        Assert.NotEmpty(icons);
        Assert.All(icons, icon => Assert.Contains(icon.Icon, FontAwesomeIconCatalog.Icons));
    }

    [Fact]
    public async Task Bundles_ExtractToWhatTheirReadersExpect()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var stockIcons = Path.Combine(directory, "Icons");
        var themes = Path.Combine(directory, "Themes2");
        await using (var stream = OpenAppPackageFile("StockIcons.zip"))
            await stream.UnzipAsync(stockIcons);
        await using (var stream = OpenAppPackageFile("Themes.zip"))
            await stream.UnzipAsync(themes);

        await StockIconSearchService.InitializeAsync(stockIcons);
        var found = Assert.Single(StockIconSearchService.Search("placeholder", 10));
        // The index names icons without ".svg", which its readers add (SelectStockIconDialog, set_stock_icon).
        Assert.True(File.Exists(Path.Combine(stockIcons, found.Path + ".svg")));
        Assert.Equal("General", found.Category);

        // Each theme is a zip holding a one-line data.json (BrainThemePresetsSettingsWidget.LoadThemeAsync).
        var themeFiles = Directory.GetFiles(themes, "*.zip");
        Assert.NotEmpty(themeFiles);
        foreach (var themeFile in themeFiles)
        {
            var unzipped = Path.Combine(directory, Path.GetFileNameWithoutExtension(themeFile));
            await FileUtility.UnzipAsync(themeFile, unzipped, false);
            var theme = JsonConvert.DeserializeObject<ThemeData>(File.ReadLines(Path.Combine(unzipped, "data.json")).First())!;
            Assert.Contains(BrainSettingKey.Plex_Color_BackgroundCenter, theme.ColorDict!.Keys);
        }
        Directory.Delete(directory, true);
    }

    [Fact]
    public void WordLists_AreFoundByTheirNames()
    {
        Assert.True(CoreUtilities.IsCommonEnglishWord("house"));
        Assert.False(CoreUtilities.IsCommonEnglishWord("qzxv"));
        Assert.False(string.IsNullOrWhiteSpace(CoreUtilities.GetRandomEnglishWord()));
        // Stop words stay lower case inside a name, not at its ends.
        Assert.Equal("The Lord of the Rings", NamingHelper.AutoCapitalize("the lord of the rings").Trim());
    }
}
