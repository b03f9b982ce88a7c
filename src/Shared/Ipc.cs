/*
 * The contract between the client and the tunnel service: one JSON line of IpcRequest per pipe
 * connection, answered by one JSON line of IpcResponse.
 */
using System.Text.Json;

namespace GaltaRex.Client.Shared;

public static class Ipc
{
    /// <summary>The options both sides serialize with.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

public class IpcRequest
{
    /// <summary>status, connect, disconnect, repair or log.</summary>
    public string Cmd { get; set; } = "";
    public string? Config { get; set; }
    public bool KillSwitch { get; set; }
    public string? ServerId { get; set; }
    public string? Label { get; set; }
}

public class IpcResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public TunnelStatus? Status { get; set; }
    public string? Log { get; set; }
}

public class TunnelStatus
{
    /// <summary>disconnected, connecting, connected, stalled or disconnecting.</summary>
    public string State { get; set; } = "disconnected";
    public long Revision { get; set; }
    public string? ServerId { get; set; }
    public string? Label { get; set; }
    public long? ConnectedAtMs { get; set; }
    public bool KillSwitch { get; set; }
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public string? LastError { get; set; }
}
