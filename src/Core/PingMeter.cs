/*
 * Measures the round trip to every server's host at once.
 */
using System.Net.NetworkInformation;

namespace GaltaRex.Client;

public static class PingMeter
{
    private const int TimeoutMs = 1000;

    /// <summary>Sets each server's PingMs, or null when its host does not answer in time.</summary>
    public static Task MeasureAsync(List<ServerInfo> servers) => Task.WhenAll(servers.Select(async server =>
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(server.Host, TimeoutMs);
            server.PingMs = reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        }
        catch (Exception) { server.PingMs = null; }
    }));
}
