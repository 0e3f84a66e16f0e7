using VulcanShared.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class SearchQueryConverterTests
{
    [Theory]
    [InlineData("kind:thought", "thoughtkind:[1 TO 1]")]
    [InlineData("kind:orphan", "(isorphan:true AND thoughtkind:[1 TO 1])")]
    [InlineData("access:private", "actype:[1 TO 1]")]
    [InlineData("type:untyped", "typeid:00000000-0000-0000-0000-000000000000")]
    [InlineData("apple kind:untagged", "apple (thoughtkind:[1 TO 1] AND tagids:00000000-0000-0000-0000-000000000000)")]
    [InlineData("attachmenttype:\"Internal File\"", "(type:[1 TO 1] AND NOT location:Notes.md)")]
    public async Task ConvertDisplayQueryToInternalQuery_ReplacesDisplayFiltersWithIndexTerms(string display, string expected)
    {
        await Core.LocalizationTests.Initialized;
        var converter = new SearchQueryConverter(() => null, () => new List<Link>(), () => new List<Thought>(),
            new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()), () => new DateTime(2026, 1, 15));

        Assert.Equal(expected, converter.ConvertDisplayQueryToInternalQuery(display));
    }
}
