using VulcanShared.Exporters;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class ExporterTests
{
    [Fact]
    public async Task TextOutline_IndentsEachChildUnderItsParent()
    {
        await Core.LocalizationTests.Initialized;
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var garden = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        await brain.CreateThoughtAsync(garden.Id, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        var result = await new TextOutlineBrainDataExporter().ExportAsync(brain, Guid.NewGuid(), path, false, [], CancellationToken.None, null);

        Assert.True(result.DidSucceed, result.Message);
        var text = File.ReadAllText(path);
        File.Delete(path);
        Assert.Equal("Projects\n\tGarden\n\t\tTomatoes\n", text);
    }
}
