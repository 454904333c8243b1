/*
 * Checks ProbeManyAsync on loopback, which must answer all five pings, and on a .invalid name,
 * which cannot resolve and so must show 100% loss.
 */
using System.Threading.Tasks;
using QuateNo.Pw.Services;
using Xunit;

namespace QuateNo.Pw.Tests;

public sealed class NetworkProbeTests
{
    [Fact]
    public async Task SmartRouteProbesEveryHostAndKeysResultsByHost()
    {
        var results = await new NetworkProbeService().ProbeManyAsync(new[] { "127.0.0.1", "quateno-probe.invalid" }, 5, 650, 30);

        Assert.Equal(2, results.Count);
        Assert.True(results["127.0.0.1"].AnyReply);
        Assert.Equal(0, results["127.0.0.1"].PacketLossPct);
        Assert.False(results["quateno-probe.invalid"].AnyReply);
        Assert.Equal(100, results["quateno-probe.invalid"].PacketLossPct);
    }
}
