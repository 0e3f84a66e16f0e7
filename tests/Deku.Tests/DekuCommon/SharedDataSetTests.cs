using DekuCommon;
using Xunit;

namespace Deku.Tests.DekuCommon;

public class SharedDataSetTests
{
    [Fact]
    public void RemoveDuplicates_CountsAWebAddressAndItsTempFileOnce_AndKeepsItemsThatDiffer()
    {
        var sharedAt = new DateTime(2026, 1, 2, 3, 4, 5);
        var set = new SharedDataSet();
        set.AddSharedData(new SharedData { Name = "page", Url = "https://example.com/a", Timestamp = sharedAt });
        set.AddSharedData(new SharedData { Name = "page", Url = "file:///tmp/a.html", Timestamp = sharedAt, IsTempFile = true });
        set.AddSharedData(new SharedData { Name = "other", Url = "file:///tmp/b.pdf", Timestamp = sharedAt.AddMinutes(1), IsTempFile = true });
        set.AddSharedData(new SharedData { Name = "other", Url = "https://example.com/b", Timestamp = sharedAt.AddMinutes(2) });

        Assert.True(set.RemoveDuplicates());
        Assert.Equal(new[] { "https://example.com/a", "file:///tmp/b.pdf", "https://example.com/b" },
            set.SharedDataList.Select(d => d.Url));
        Assert.False(set.RemoveDuplicates());
    }
}
