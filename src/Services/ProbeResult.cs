namespace QuateNo.Pw.Services;

/// <summary>
/// Latency and jitter are in milliseconds over the replies only; loss is 0 to 100.
/// </summary>
public sealed record ProbeResult(bool AnyReply, double LatencyMs, double JitterMs, double PacketLossPct);
