/*
 * Immutable record of one gateway's location, endpoint, tunnel config and tier; Online defaults to
 * true when omitted.
 */
using System.Text.Json.Serialization;

namespace QuateNo.Pw.Models;

/// <summary>
/// Free is zero, so an unset tier reads as Free.
/// </summary>
public enum NetworkTier
{
    Free = 0,
    Premium = 1,
}

public sealed record Gateway(
    string Id,
    string Country,
    string City,
    string CountryCode,
    string Host,
    string PublicKey,
    int Port,
    int X,
    int Y,
    string TunnelName,
    string ConfigFile,
    string RegionCode,
    NetworkTier Tier,
    int ThroughputMbps,
    int ConfigDownloads,
    bool Online = true
);
