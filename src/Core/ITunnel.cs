/*
 * Declares the asynchronous operations the tunnel service exposes. Each operation except log
 * retrieval returns the resulting tunnel status.
 */
using GaltaRex.Client.Shared;

namespace GaltaRex.Client;

/// <summary>The service's one job, named so the tunnel logic can be tested.</summary>
public interface ITunnel
{
    Task<TunnelStatus> StatusAsync();
    Task<TunnelStatus> ConnectAsync(IpcRequest request);
    Task<TunnelStatus> DisconnectAsync();
    Task<TunnelStatus> RepairAsync();
    Task<string> LogAsync();
}
