using Xunit;
using ZalraRia.Tempest.Integration;

namespace ZalraRia.Tempest.Tests;

public class NoticeRouteTests
{
    [Fact]
    public void NoGameUiAlwaysLogs()
    {
        Assert.Equal(NoticeRoute.Log, NoticeRoutes.For(false, true, true));
        Assert.Equal(NoticeRoute.Journal, NoticeRoutes.For(true, true, true));
    }
}
