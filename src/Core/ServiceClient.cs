/*
 * Talks to the tunnel service over its named pipe: every call opens the pipe, writes one JSON line
 * of IpcRequest and reads the one JSON line of IpcResponse that PipeServer writes back.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using GaltaRex.Client.Shared;

namespace GaltaRex.Client;

public sealed class ServiceClient : ITunnel
{
    public const string PipeName = "galtarex-service";
    private const int ConnectTimeoutMs = 2000;

    public Task<TunnelStatus> StatusAsync() => StatusOf(new IpcRequest { Cmd = "status" });
    public Task<TunnelStatus> ConnectAsync(IpcRequest request) => StatusOf(request);
    public Task<TunnelStatus> DisconnectAsync() => StatusOf(new IpcRequest { Cmd = "disconnect" });
    public Task<TunnelStatus> RepairAsync() => StatusOf(new IpcRequest { Cmd = "repair" });
    public async Task<string> LogAsync() => (await SendAsync(new IpcRequest { Cmd = "log" })).Log ?? "";

    private static async Task<TunnelStatus> StatusOf(IpcRequest request) =>
        (await SendAsync(request)).Status ?? throw new Exception("the service sent no status");

    /// <summary>A reply with Ok false becomes an exception carrying its Error.</summary>
    private static async Task<IpcResponse> SendAsync(IpcRequest request)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(ConnectTimeoutMs); }
        catch (TimeoutException) { throw new ServiceUnavailableException(); }
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request, Ipc.Json));
        pipe.WriteByte((byte)'\n');
        await pipe.FlushAsync();
        using var reader = new StreamReader(pipe);
        var line = await reader.ReadLineAsync() ?? throw new Exception("the service closed the pipe without a reply");
        var response = JsonSerializer.Deserialize<IpcResponse>(line, Ipc.Json) ?? throw new Exception("empty reply from the service");
        if (!response.Ok) throw new Exception(response.Error ?? "the service refused the request");
        return response;
    }
}

/// <summary>The service's pipe could not be reached in time: the service is not running.</summary>
public class ServiceUnavailableException() : Exception("the galtarex service is not running");
