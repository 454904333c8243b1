/*
 * Wraps an HTTP JSON API that validates license keys and provisions, polls, renews and disconnects
 * network sessions. One HttpClient, whose base address can be overridden by an environment
 * variable, is shared by every call. Response bodies are read into private records and mapped to
 * public result types. Timeouts and network errors come back as failed results instead of being
 * thrown. A session is created first, and the id and token it returns are then used to wait for
 * readiness, renew or disconnect.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using QuateNo.Pw.Models;

namespace QuateNo.Pw.Services
{
    public sealed class ControlPlaneService
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Web defaults match JSON names case-insensitively and write camelCase. The string-enum
        /// converter lets enum values such as the tier travel as names.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public string ApiBaseUrl { get; }

        public ControlPlaneService()
        {
            ApiBaseUrl = (Environment.GetEnvironmentVariable("QUATENO_API_URL") ?? "https://control.service.example/").Trim();
            // Relative paths like "v1/..." resolve against BaseAddress, so the trailing slash is
            // required. Without it, a base ending in "/api" would lose that segment and requests
            // would go to "/v1/...".
            if (!ApiBaseUrl.EndsWith('/')) ApiBaseUrl += "/";
            // When the 12-second timeout elapses, it surfaces as a TaskCanceledException, which
            // the methods below catch.
            _http = new HttpClient { BaseAddress = new Uri(ApiBaseUrl, UriKind.Absolute), Timeout = TimeSpan.FromSeconds(12) };
        }

        public async Task<LicenseCheck> ValidateLicenseAsync(string rawKey, string deviceId)
        {
            var key = (rawKey ?? string.Empty).Trim();
            // An empty or whitespace-only key returns an invalid result with tier None, and no
            // request is sent.
            if (key.Length == 0) return new LicenseCheck(false, LicenseTier.None, "ENTER PREMIUM LICENSE", "Free access is already available. Enter a Premium license key to unlock Premium networks.");

            try
            {
                using var response = await _http.PostAsJsonAsync("v1/license/validate", new { licenseKey = key, deviceId }, Json);
                var result = await response.Content.ReadFromJsonAsync<LicenseValidationDto>(Json);
                if (result is null) return Offline("License server returned an invalid response.");
                // The tier is forced to None unless the key is valid. The headline falls back by
                // validity, and the detail falls back from Detail to Message to a generic text.
                return new LicenseCheck(result.Valid, result.Valid ? result.Tier : LicenseTier.None, result.Headline ?? (result.Valid ? "LICENSE AUTHORIZED" : "LICENSE NOT VALID"), result.Detail ?? result.Message ?? "License validation finished.");
            }
            catch (TaskCanceledException) { return Offline("License server timed out. Check your internet connection and try again."); }
            catch (HttpRequestException ex) { return Offline("Could not reach the QuateNo license server: " + ex.Message); }
        }

        public async Task<SessionProvisioningResult> CreateSessionAsync(string licenseKey, string deviceId, Gateway gateway, string clientPublicKey)
        {
            try
            {
                // The gateway's RegionCode is sent as gatewayId.
                using var response = await _http.PostAsJsonAsync("v1/sessions/connect", new
                {
                    licenseKey,
                    deviceId,
                    gatewayId = gateway.RegionCode,
                    requestedTier = gateway.Tier,
                    clientPublicKey
                }, Json);

                var result = await response.Content.ReadFromJsonAsync<ConnectSessionDto>(Json);
                if (result is null) return new SessionProvisioningResult(false, "Control plane returned an invalid session response.");
                // Success needs both a 2xx status and Ok. For example, a 403 with no message
                // yields "Session authorization failed (403)."
                if (!response.IsSuccessStatusCode || !result.Ok) return new SessionProvisioningResult(false, result.Message ?? $"Session authorization failed ({(int)response.StatusCode}).");

                // Mtu and ProvisioningTimeoutMs read as 0 when the response omits them.
                return new SessionProvisioningResult(true, result.Message ?? "Session authorized.", result.SessionId, result.SessionToken, result.Endpoint, result.ServerPublicKey, result.Address, result.Mtu, result.ProvisioningTimeoutMs);
            }
            catch (TaskCanceledException) { return new SessionProvisioningResult(false, "QuateNo session authorization timed out."); }
            catch (HttpRequestException ex) { return new SessionProvisioningResult(false, "Could not reach the QuateNo control plane: " + ex.Message); }
            catch (JsonException) { return new SessionProvisioningResult(false, "Control plane returned an invalid session response."); }
        }

        public async Task<bool> WaitUntilReadyAsync(string sessionId, string sessionToken, int timeoutMs)
        {
            // The wait is clamped to 1.5–15 seconds, so 0 waits 1500 ms and 60000 waits 15000 ms.
            var until = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Clamp(timeoutMs, 1500, 15000));
            while (DateTime.UtcNow < until)
            {
                try
                {
                    // Escaping keeps characters such as '/' in the id inside a single path
                    // segment.
                    using var request = new HttpRequestMessage(HttpMethod.Get, "v1/sessions/" + Uri.EscapeDataString(sessionId) + "/status");
                    request.Headers.TryAddWithoutValidation("X-QuateNo-Session-Token", sessionToken);
                    using var response = await _http.SendAsync(request);
                    var status = await response.Content.ReadFromJsonAsync<SessionStatusDto>(Json);
                    // Readiness counts only together with a 2xx status. An explicit Active of
                    // false ends polling early, while a missing body keeps polling.
                    if (response.IsSuccessStatusCode && status?.Ready == true) return true;
                    if (status?.Active == false) return false;
                }
                catch { }
                // Any failure in the attempt is swallowed, and polling resumes after 350 ms. A
                // single request can take up to 12 s, so the loop may overrun its deadline.
                await Task.Delay(350);
            }
            return false;
        }

        public async Task<bool> RenewSessionAsync(string sessionId, string sessionToken) => await SessionActionAsync(sessionId, sessionToken, "renew");
        public async Task<bool> DisconnectSessionAsync(string sessionId, string sessionToken) => await SessionActionAsync(sessionId, sessionToken, "disconnect");

        /// <summary>
        /// Posts to the session's action path with the token header. Returns true only on a 2xx
        /// status and false on any exception.
        /// </summary>
        private async Task<bool> SessionActionAsync(string sessionId, string sessionToken, string action)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "v1/sessions/" + Uri.EscapeDataString(sessionId) + "/" + action);
                request.Headers.TryAddWithoutValidation("X-QuateNo-Session-Token", sessionToken);
                using var response = await _http.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared result for an unreachable server, a timeout or an empty body.
        /// </summary>
        private static LicenseCheck Offline(string message) => new(false, LicenseTier.None, "LICENSE SERVER UNAVAILABLE", message);

        /// <summary>
        /// JSON properties missing from a response leave these strings null, which the ?? fallbacks
        /// above rely on.
        /// </summary>
        private sealed record LicenseValidationDto(bool Valid, LicenseTier Tier, string Headline, string Detail, string Message);
        private sealed record ConnectSessionDto(bool Ok, string Message, string SessionId, string SessionToken, string Endpoint, string ServerPublicKey, string Address, int Mtu, int ProvisioningTimeoutMs);
        private sealed record SessionStatusDto(bool Active, bool Ready, DateTime? ExpiresUtc);
    }

}
