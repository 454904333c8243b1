/*
 * Checks persistence in a fresh temporary data folder per test: a saved gateway id is read back by
 * a new SettingsService, a truncated file loads as no gateway, and DeviceIdentityService keeps its
 * id across instances but replaces one that isn't a GUID and writes it back.
 */
using System;
using System.IO;
using QuateNo.Pw.Services;
using Xunit;

namespace QuateNo.Pw.Tests;

[Collection(EnvironmentCollection.Name)]
public sealed class SettingsTests
{
    [Fact]
    public void StartRestoresTheGatewaySavedOnTheLastSelection()
    {
        using var env = new TestEnvironment();
        new SettingsService().Save(new AppSettings { LastGatewayId = "sg-free" });

        Assert.Equal("sg-free", new SettingsService().Load().LastGatewayId);
    }

    [Fact]
    public void CorruptSettingsLoadAsNoSavedGateway()
    {
        using var env = new TestEnvironment();
        Directory.CreateDirectory(env.AppData);
        // The JSON stops after the property name, so deserializing throws and Load falls back to
        // new settings.
        File.WriteAllText(Path.Combine(env.AppData, "settings.json"), "{ \"LastGatewayId\": ");

        Assert.Null(new SettingsService().Load().LastGatewayId);
    }

    [Fact]
    public void DeviceIdIsKeptAcrossRunsAndReplacedWhenNotAGuid()
    {
        using var env = new TestEnvironment();
        var first = new DeviceIdentityService().DeviceId;
        Assert.Equal(first, new DeviceIdentityService().DeviceId);

        var path = Path.Combine(env.AppData, "device-id.txt");
        File.WriteAllText(path, "not-a-device-id");
        var replaced = new DeviceIdentityService().DeviceId;

        Assert.True(Guid.TryParse(replaced, out _));
        Assert.Equal(replaced, File.ReadAllText(path));
    }
}
