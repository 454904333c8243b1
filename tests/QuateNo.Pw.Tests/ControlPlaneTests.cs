/*
 * Exercises ControlPlaneService and LicenseService against a FakeControlPlane on a local port,
 * with QUATENO_API_URL pointed at it through TestEnvironment. Each test scripts route answers,
 * makes client calls, then checks both the parsed results and the bodies and session tokens the
 * server recorded. The cases cover a refused license key, a blank key and an unreachable server, a
 * free session's connect, readiness polling, renewal and disconnect, and refused or malformed
 * connect answers.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuateNo.Pw.Models;
using QuateNo.Pw.Services;
using Xunit;

namespace QuateNo.Pw.Tests;

/// <summary>
/// Joins the non-parallel collection because these tests change process-wide environment variables.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ControlPlaneTests
{
    /// <summary>
    /// Its RegionCode "ca", not its Id "ca-free", is what the connect request must send as
    /// gatewayId.
    /// </summary>
    private static readonly Gateway CanadaFree = new(
        Id: "ca-free", Country: "Canada", City: "Montréal", CountryCode: "CA",
        Host: "127.0.0.1", PublicKey: "uj5T4yZIAPvqEZ5lUruWxQSO8T0hN8314SUcNgc7USE=", Port: 51820,
        X: 355, Y: 146,
        ConfigFile: "ca-free", TunnelName: "canada-free", RegionCode: "ca",
        Tier: NetworkTier.Free, ThroughputMbps: 61, ConfigDownloads: 340);

    private const string ClientKey = "t3yyH3tHe58T8kZkOUpgyljhcN7bHjf/GGVHaYGVwgM=";

    /// <summary>
    /// Parses a recorded request body so the tests can check the camelCase property names the
    /// client sends.
    /// </summary>
    private static JsonElement Body(FakeControlPlane.Request request) => JsonDocument.Parse(request.Body).RootElement;

    [Fact]
    public async Task UnlockPremiumKeepsARefusedKeyLocked()
    {
        using var server = new FakeControlPlane();
        using var env = new TestEnvironment(("QUATENO_API_URL", server.Url));
        // The server answers 403 with tier Annual, yet the expected check has tier None: a refusal
        // keeps the server's headline and detail but not its tier.
        server.Answer("POST /v1/license/validate", _ => (403, """{"valid":false,"tier":"Annual","headline":"LICENSE REVOKED","detail":"This key was revoked."}"""));
        var license = new LicenseService(new ControlPlaneService(), new DeviceIdentityService());

        // The spaces around the key must be trimmed before sending, as the licenseKey assertion
        // shows.
        var check = await license.ValidateAsync("  QN-1234  ");

        Assert.Equal(new LicenseCheck(false, LicenseTier.None, "LICENSE REVOKED", "This key was revoked."), check);
        var sent = Body(Assert.Single(server.Requests));
        Assert.Equal("QN-1234", sent.GetProperty("licenseKey").GetString());
        // The id sent must equal the one a fresh DeviceIdentityService reads from the test's data
        // folder.
        Assert.Equal(new DeviceIdentityService().DeviceId, sent.GetProperty("deviceId").GetString());
    }

    [Fact]
    public async Task AnEmptyKeyIsAnsweredLocallyAndAnUnreachableServerIsReported()
    {
        using var server = new FakeControlPlane();
        using (new TestEnvironment(("QUATENO_API_URL", server.Url)))
        {
            // A blank key must get the ENTER PREMIUM LICENSE answer without any request reaching
            // the server.
            var check = await new ControlPlaneService().ValidateLicenseAsync("   ", "device");
            Assert.False(check.Valid);
            Assert.Equal("ENTER PREMIUM LICENSE", check.Headline);
            Assert.Empty(server.Requests);
        }

        // The probe listener behind FreePort is already stopped, so nothing answers on this port
        // and the connection fails.
        using (new TestEnvironment(("QUATENO_API_URL", $"http://127.0.0.1:{FakeControlPlane.FreePort()}")))
        {
            var check = await new ControlPlaneService().ValidateLicenseAsync("QN-1234", "device");
            Assert.Equal(LicenseTier.None, check.Tier);
            Assert.Equal("LICENSE SERVER UNAVAILABLE", check.Headline);
        }
    }

    [Fact]
    public async Task ConnectToAFreeGatewayCreatesAWaitsForAndRenewsThenEndsTheSession()
    {
        using var server = new FakeControlPlane();
        using var env = new TestEnvironment(("QUATENO_API_URL", server.Url));
        server.Answer("POST /v1/sessions/connect", _ => (200, """{"ok":true,"sessionId":"s1","sessionToken":"t1","endpoint":"127.0.0.1:51820","serverPublicKey":"c2VydmVy","address":"10.66.0.2/32","mtu":1420,"provisioningTimeoutMs":4000}"""));
        var polls = 0;
        // The first poll says not ready and the second ready, so polls reaches 2 exactly when
        // readiness is first reported.
        server.Answer("GET /v1/sessions/s1/status", _ => (200, Interlocked.Increment(ref polls) < 2 ? """{"active":true,"ready":false}""" : """{"active":true,"ready":true}"""));
        server.Answer("POST /v1/sessions/s1/renew", _ => (200, "{}"));
        server.Answer("POST /v1/sessions/s1/disconnect", _ => (204, ""));
        var controlPlane = new ControlPlaneService();

        // An empty license key still asks for a session; the gateway's Free tier becomes
        // requestedTier.
        var session = await controlPlane.CreateSessionAsync("", "device", CanadaFree, ClientKey);

        Assert.Equal(new SessionProvisioningResult(true, "Session authorized.", "s1", "t1", "127.0.0.1:51820", "c2VydmVy", "10.66.0.2/32", 1420, 4000), session);
        var sent = Body(server.Requests.Single());
        Assert.Equal("ca", sent.GetProperty("gatewayId").GetString());
        Assert.Equal("Free", sent.GetProperty("requestedTier").GetString());
        Assert.Equal(ClientKey, sent.GetProperty("clientPublicKey").GetString());

        Assert.True(await controlPlane.WaitUntilReadyAsync("s1", "t1", session.ProvisioningTimeoutMs));
        // Two polls, not more: the wait stops at the first ready answer.
        Assert.Equal(2, polls);
        Assert.True(await controlPlane.RenewSessionAsync("s1", "t1"));
        Assert.True(await controlPlane.DisconnectSessionAsync("s1", "t1"));
        // Every request after the connect must carry the session token in the header
        // FakeControlPlane records.
        Assert.All(server.Requests.Skip(1), request => Assert.Equal("t1", request.SessionToken));
    }

    [Fact]
    public async Task ARefusedSessionKeepsTheServersMessageAndAnEndedSessionStopsTheWait()
    {
        using var server = new FakeControlPlane();
        using var env = new TestEnvironment(("QUATENO_API_URL", server.Url));
        server.Answer("POST /v1/sessions/connect", _ => (403, """{"ok":false,"message":"Premium sessions need a valid Premium license."}"""));
        server.Answer("GET /v1/sessions/s1/status", _ => (404, """{"active":false,"ready":false}"""));
        var controlPlane = new ControlPlaneService();

        // The with copy changes only Tier, so the same region is asked for at Premium.
        var refused = await controlPlane.CreateSessionAsync("", "device", CanadaFree with { Tier = NetworkTier.Premium }, ClientKey);
        // The server's message is kept; the body has no mtu or timeout, so the result holds 1380
        // and 8000.
        Assert.Equal(new SessionProvisioningResult(false, "Premium sessions need a valid Premium license.", Mtu: 1380, ProvisioningTimeoutMs: 8000), refused);

        // Replaces the connect route; a body that isn't JSON gives the generic invalid-response
        // message rather than the HTML text.
        server.Answer("POST /v1/sessions/connect", _ => (502, "<html><body>502 Bad Gateway</body></html>"));
        var proxyError = await controlPlane.CreateSessionAsync("", "device", CanadaFree, ClientKey);
        Assert.Equal(new SessionProvisioningResult(false, "Control plane returned an invalid session response."), proxyError);

        // A 404 status answer must end the wait at once: with an 8000 ms budget the call has to
        // return false in under 1.5 s.
        var clock = Stopwatch.StartNew();
        Assert.False(await controlPlane.WaitUntilReadyAsync("s1", "t1", 8000));
        Assert.True(clock.ElapsedMilliseconds < 1500);
    }
}
