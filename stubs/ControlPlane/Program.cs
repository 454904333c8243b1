// Stand-in for the QuateNo control plane, the server that checks licences and provisions WireGuard
// peers on the gateways. That server is no part of this program and can't be had here. This plain
// stand-in answers the routes that ControlPlaneService calls: it refuses every licence key, and it
// keeps free sessions in memory, with an address each from its own pool and the endpoint
// 127.0.0.1:51820. It provisions nothing on any gateway.
// Start: dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

// One server key for each of the window's regions, made at start.
var serverKeys = new[] { "ca", "sg", "fr", "au" }.ToDictionary(region => region, _ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
var sessions = new Dictionary<string, Session>();
var provisioningDelay = TimeSpan.FromMilliseconds(400);
var lifetime = TimeSpan.FromMinutes(10);

// A session is live while it is known, its token matches and it has not expired.
Session? Live(string id, HttpRequest request)
{
    lock (sessions)
        return sessions.TryGetValue(id, out var session) && session.Token == request.Headers["X-QuateNo-Session-Token"].ToString() && DateTime.UtcNow < session.ExpiresUtc ? session : null;
}

IResult Refuse(int status, string message) =>
    Results.Json(new ConnectAnswer(false, message, null, null, null, null, null, 0, 0), statusCode: status);

app.MapPost("/v1/license/validate", () =>
    new LicenseAnswer(false, LicenseTier.None, "LICENSE NOT VALID", "This license key is not valid."));

app.MapPost("/v1/sessions/connect", (ConnectRequest request) =>
{
    if (request.RequestedTier == NetworkTier.Premium) return Refuse(403, "Premium sessions need a valid Premium license.");
    if (request.GatewayId is null || !serverKeys.TryGetValue(request.GatewayId, out var serverKey)) return Refuse(404, "Unknown gateway.");
    var key = new byte[32];
    if (!Convert.TryFromBase64String(request.ClientPublicKey ?? "", key, out var length) || length != 32) return Refuse(400, "The client public key is not a WireGuard key.");

    lock (sessions)
    {
        foreach (var expired in sessions.Values.Where(s => s.ExpiresUtc <= DateTime.UtcNow).ToList()) sessions.Remove(expired.Id);
        var host = Enumerable.Range(2, 253).Cast<int?>().FirstOrDefault(h => sessions.Values.All(s => s.Host != h));
        if (host is null) return Refuse(503, "No free tunnel address on this gateway.");
        var session = new Session(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), host.Value, DateTime.UtcNow) { ExpiresUtc = DateTime.UtcNow + lifetime };
        sessions[session.Id] = session;
        return Results.Ok(new ConnectAnswer(true, "Session authorized.", session.Id, session.Token, "127.0.0.1:51820", serverKey, $"10.66.0.{session.Host}/32", 1420, 8000));
    }
});

app.MapGet("/v1/sessions/{id}/status", (string id, HttpRequest request) =>
    Live(id, request) is { } session
        ? Results.Ok(new StatusAnswer(true, DateTime.UtcNow - session.CreatedUtc >= provisioningDelay, session.ExpiresUtc))
        : Results.Json(new StatusAnswer(false, false, null), statusCode: 404));

app.MapPost("/v1/sessions/{id}/renew", (string id, HttpRequest request) =>
{
    if (Live(id, request) is not { } session) return Results.NotFound();
    lock (sessions) session.ExpiresUtc = DateTime.UtcNow + lifetime;
    return Results.Ok(new StatusAnswer(true, true, session.ExpiresUtc));
});

app.MapPost("/v1/sessions/{id}/disconnect", (string id, HttpRequest request) =>
{
    if (Live(id, request) is null) return Results.NotFound();
    lock (sessions) sessions.Remove(id);
    return Results.Ok();
});

app.Run();

enum LicenseTier { None }
enum NetworkTier { Free, Premium }
record ConnectRequest(string? LicenseKey, string? DeviceId, string? GatewayId, NetworkTier RequestedTier, string? ClientPublicKey);
record LicenseAnswer(bool Valid, LicenseTier Tier, string Headline, string Detail);
record ConnectAnswer(bool Ok, string Message, string? SessionId, string? SessionToken, string? Endpoint, string? ServerPublicKey, string? Address, int Mtu, int ProvisioningTimeoutMs);
record StatusAnswer(bool Active, bool Ready, DateTime? ExpiresUtc);
record Session(string Id, string Token, int Host, DateTime CreatedUtc)
{
    public DateTime ExpiresUtc { get; set; }
}
