using Keza.View;
using Xunit;

namespace Deku.Tests.Keza;

public class SimpleCacheTests
{
    [Fact]
    public void TryGetValue_KeepsTheEntryReadFromBeingEvicted()
    {
        var cache = new SimpleCache<string, int>(2, 3);
        cache.Set("a", 1);
        cache.Set("b", 2);
        Assert.True(cache.TryGetValue("a", out _));
        cache.Set("c", 3);
        cache.Set("d", 4);

        Assert.True(cache.TryGetValue("a", out var value));
        Assert.Equal(1, value);
        Assert.False(cache.TryGetValue("b", out _));
    }
}
