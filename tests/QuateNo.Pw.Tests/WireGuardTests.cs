/*
 * Tests WireGuardService with the tools in the repository's stubs/wireguard folder, chosen through
 * QUATENO_WIREGUARD_DIR. They check the Installed flag, that the key pair is made once and then
 * reused, that connecting writes the expected config and disconnecting succeeds, and that a
 * repeated connect or disconnect returns false with the tool's message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QuateNo.Pw.Services;
using Xunit;

namespace QuateNo.Pw.Tests;

[Collection(EnvironmentCollection.Name)]
public sealed class WireGuardTests
{
    /// <summary>
    /// Each call also gives a new temporary data folder, so key files and tunnel configs don't
    /// carry over between tests.
    /// </summary>
    private static TestEnvironment StandIn() => new(("QUATENO_WIREGUARD_DIR", TestEnvironment.RepositoryPath("stubs/wireguard")));

    /// <summary>
    /// Makes the device key pair on first use, then builds a config from fixed session values.
    /// </summary>
    private static async Task<string> SessionConfigAsync(WireGuardService wg) =>
        WireGuardService.BuildDynamicConfig(await wg.EnsureDeviceKeyPairAsync(), "10.66.0.2/32", "127.0.0.1:51820", "uj5T4yZIAPvqEZ5lUruWxQSO8T0hN8314SUcNgc7USE=", 1420);

    [Fact]
    public async Task ConnectBringsTheSessionTunnelUpAndDisconnectTakesItDown()
    {
        using var env = StandIn();
        var wg = new WireGuardService();
        Assert.True(wg.Installed);

        var (connected, configPath, _) = await wg.ConnectConfigAsync("canada-free", await SessionConfigAsync(wg));
        Assert.True(connected);
        Assert.Equal(Path.Combine(env.AppData, "tunnels", "canada-free.conf"), configPath);
        var config = File.ReadAllText(configPath);
        Assert.Contains("Address = 10.66.0.2/32", config);
        Assert.Contains("Endpoint = 127.0.0.1:51820", config);
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", config);
        Assert.Contains("MTU = 1420", config);

        var (disconnected, _) = await wg.DisconnectAsync("canada-free");
        Assert.True(disconnected);
    }

    [Fact]
    public void FolderWithoutWireGuardIsNotInstalled()
    {
        // The stubs folder has no wireguard.exe at its top level, so Installed must be false.
        using var env = new TestEnvironment(("QUATENO_WIREGUARD_DIR", TestEnvironment.RepositoryPath("stubs")));

        Assert.False(new WireGuardService().Installed);
    }

    [Fact]
    public async Task DeviceKeyPairIsMadeOnce()
    {
        using var env = StandIn();
        var first = await new WireGuardService().EnsureDeviceKeyPairAsync();
        var again = await new WireGuardService().EnsureDeviceKeyPairAsync();

        // The second instance reads device-key.txt instead of running wg again, so both pairs are
        // equal.
        Assert.Equal(first, again);
        // 44 Base64 characters decode to 32 bytes, the length of a WireGuard key.
        Assert.Equal(44, first.PublicKey.Length);
        Assert.Equal(32, Convert.FromBase64String(first.PublicKey).Length);
        Assert.NotEqual(first.PrivateKey, first.PublicKey);
    }

    [Fact]
    public async Task SecondConnectAndDisconnectOfADownTunnelFailWithTheToolsMessage()
    {
        using var env = StandIn();
        var wg = new WireGuardService();
        var config = await SessionConfigAsync(wg);
        Assert.True((await wg.ConnectConfigAsync("france-free", config)).Item1);

        // The tunnel is still installed, so the second install fails and detail carries the tool's
        // text.
        var (connectedAgain, _, detail) = await wg.ConnectConfigAsync("france-free", config);
        Assert.False(connectedAgain);
        Assert.Contains("already installed", detail);

        Assert.True((await wg.DisconnectAsync("france-free")).Item1);
        var (disconnectedAgain, message) = await wg.DisconnectAsync("france-free");
        Assert.False(disconnectedAgain);
        Assert.Contains("does not exist", message);
    }
}
