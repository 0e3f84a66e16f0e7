using System.Text.RegularExpressions;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Core;

public class LocalizationTests
{
    internal static readonly Task Initialized = Localization.InitializeAsync(
        TestEnvironment.Platform,
        LanguageSelection.English);

    [Fact]
    public async Task InitializeAsync_LoadsEnglishWithSectionsAndVariants()
    {
        await Initialized;

        Assert.Contains("en-US", Localization.SupportedInterfaceLanguages);
        Assert.Equal("Beta", Localization.GetText("AboutPage.BetaLabel"));
        Assert.Equal("Resume", Localization.GetText("Sync.ResumeDialog", 2));
        Assert.Equal("This beta expires in 5 days.", Localization.GetText("AboutPage.BetaExpiresInDays", 0, "5"));
    }

    [Fact]
    public async Task EveryLiteralKeyTheCodeNames_IsInTheFile()
    {
        await Initialized;
        var call = new Regex(@"(?:Localizer\s*\??\s*\[|\bGetText\s*\()\s*""([A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)+)""(?:\s*,\s*(\d+)(?=\s*[,)\]]))?\s*[,)\]]");
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Deku.sln")))
            root = root.Parent!;

        var missing = Directory.EnumerateFiles(root.FullName, "*.cs", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(root.FullName, "*.razor", SearchOption.AllDirectories))
            .Where(f => Regex.IsMatch(f, @"[\\/]0\d\d_"))
            .SelectMany(f => call.Matches(File.ReadAllText(f)))
            .Select(m => (Key: m.Groups[1].Value, Index: m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0))
            .Distinct()
            .Where(k => Localization.GetText(k.Key, k.Index).StartsWith("Localization ? "))
            .ToList();

        Assert.True(missing.Count == 0, "Missing: " + string.Join(", ", missing));
    }
}
