/*
 * The account, server and connection shapes that the API sends and the web page shows.
 */
using System.Text.Json.Serialization;

namespace GaltaRex.Client;

public class AccountInfo
{
    [JsonPropertyName("accountId")] public string AccountId { get; set; } = "";
    /// <summary>"active" lets the account connect; "expired" and anything else don't.</summary>
    [JsonPropertyName("planStatus")] public string PlanStatus { get; set; } = "";
}

public class ServerInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("city")] public string City { get; set; } = "";
    /// <summary>The address that PingMeter pings.</summary>
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    /// <summary>Round trip in ms, null when the host did not answer or was not measured.</summary>
    [JsonPropertyName("pingMs")] public int? PingMs { get; set; }
}

/// <summary>What the UI shows of the tunnel; AppController builds a fresh one on every change.</summary>
public class ConnectionState
{
    [JsonPropertyName("status")] public string Status { get; set; } = "disconnected";
    [JsonPropertyName("server")] public ServerInfo? Server { get; set; }
    [JsonPropertyName("connectedAtMs")] public long? ConnectedAtMs { get; set; }
    [JsonPropertyName("killSwitch")] public bool KillSwitch { get; set; }
    [JsonPropertyName("exitIp")] public string? ExitIp { get; set; }
    [JsonPropertyName("rxBytes")] public long RxBytes { get; set; }
    [JsonPropertyName("txBytes")] public long TxBytes { get; set; }
    [JsonPropertyName("verified")] public bool Verified { get; set; }
}
