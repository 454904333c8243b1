/*
 * Carries a provisioning outcome as a success flag and message, plus optional session fields.
 */
namespace QuateNo.Pw.Services;

/// <summary>
/// Only Ok and Message are required; other fields default to null, Mtu 1380 and an 8000 ms timeout.
/// </summary>
public sealed record SessionProvisioningResult(
    bool Ok,
    string Message,
    string? SessionId = null,
    string? SessionToken = null,
    string? Endpoint = null,
    string? ServerPublicKey = null,
    string? Address = null,
    int Mtu = 1380,
    int ProvisioningTimeoutMs = 8000);
