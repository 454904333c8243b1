using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace QuateNo.Pw.Services
{
    public sealed class NetworkProbeService
    {
        /// <summary>
        /// Sends count ICMP echo requests, gapMs apart. A request that fails or times out counts as
        /// lost, so an unknown host gives 100% loss instead of an exception.
        /// </summary>
        public async Task<ProbeResult> ProbeAsync(string host, int count, int timeoutMs, int gapMs)
        {
            var roundTrips = new List<double>();
            using var ping = new Ping();
            for (var i = 0; i < count; i++)
            {
                if (i > 0) await Task.Delay(gapMs);
                try
                {
                    var reply = await ping.SendPingAsync(host, timeoutMs);
                    if (reply.Status == IPStatus.Success) roundTrips.Add(reply.RoundtripTime);
                }
                catch (PingException) { }
            }

            if (roundTrips.Count == 0) return new ProbeResult(false, 0, 0, 100);
            // Jitter is the mean change between consecutive replies' round trips.
            var jitter = roundTrips.Count > 1 ? roundTrips.Zip(roundTrips.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0;
            var loss = (count - roundTrips.Count) * 100.0 / count;
            return new ProbeResult(true, roundTrips.Average(), jitter, loss);
        }

        /// <summary>
        /// Probes every host at once; the results are keyed by host.
        /// </summary>
        public async Task<Dictionary<string, ProbeResult>> ProbeManyAsync(IEnumerable<string> hosts, int count, int timeoutMs, int gapMs)
        {
            var probes = hosts.Select(async host => (host, result: await ProbeAsync(host, count, timeoutMs, gapMs))).ToList();
            return (await Task.WhenAll(probes)).ToDictionary(p => p.host, p => p.result);
        }
    }
}
