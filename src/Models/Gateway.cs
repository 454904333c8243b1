using System.Text.Json.Serialization;

namespace QuateNo.Pw.Models;

public enum NetworkTier
{
    Free = 0,
    Premium = 1,
}

/// <summary>
/// Record equality compares every positional field, including Online, which defaults to true when a
/// caller omits it.
/// </summary>
public sealed record Gateway(
    string Id,
    string Country,
    string City,
    string Flag,
    string Host,
    string PublicKey,
    int Port,
    int X,
    int Y,
    string ShortCode,
    string ConfigSlug,
    string RegionCode,
    NetworkTier Tier,
    int BaseLoadPct,
    int BaseUsers,
    bool Online = true
)
{
    /// <summary>
    /// Tunnel name derived from the short code.
    /// Examples: "quateno-LIS", "quateno-NYC".
    /// </summary>
    public string TunnelName => "quateno-" + ShortCode;
}
