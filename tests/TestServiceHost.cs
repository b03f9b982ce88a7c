using System.IO.Pipes;
using System.Text.Json;
using GaltaRex.Client;
using GaltaRex.Client.Service;
using GaltaRex.Client.Shared;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaRex.Tests;

/// <summary>
/// Serves the service's pipe for the client's tests with a real TunnelController. PipeServer's own
/// pipe needs Windows ACLs, so this host takes its place: one JSON line in, one JSON line out.
/// </summary>
public sealed class TestServiceHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public TestServiceHost(TunnelController tunnel) => _loop = Task.Run(() => ServeAsync(tunnel, _stop.Token));

    /// <summary>As PipeServer does, the next pipe instance opens while the last client is answered.</summary>
    private static async Task ServeAsync(TunnelController tunnel, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(ServiceClient.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = Task.Run(() => AnswerAsync(tunnel, pipe));
        }
    }

    private static async Task AnswerAsync(TunnelController tunnel, NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            var req = JsonSerializer.Deserialize<IpcRequest>(await new StreamReader(pipe).ReadLineAsync() ?? "null", Ipc.Json)!;
            IpcResponse res;
            try
            {
                if (req.Cmd == "connect") tunnel.Connect(req);
                if (req.Cmd == "disconnect") tunnel.Disconnect();
                if (req.Cmd == "repair") await tunnel.RepairAsync();
                res = new IpcResponse { Ok = true, Status = tunnel.Status, Log = req.Cmd == "log" ? ServiceLog.Tail(200) : null };
            }
            catch (Exception ex) { res = new IpcResponse { Ok = false, Error = ex.Message, Status = tunnel.Status }; }
            await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(res, Ipc.Json));
            pipe.WriteByte((byte)'\n');
            await pipe.FlushAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
    }
}
