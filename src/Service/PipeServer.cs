/*
 * Accepts control requests on a local named pipe, one request per connection. RunAsync keeps
 * creating pipe instances and waits for a client on each. It hands every connected pipe to
 * HandleAsync on the thread pool. HandleAsync checks the caller, reads one newline-terminated JSON
 * request through ReadLineAsync, and routes it through DispatchAsync to the shared
 * TunnelController. It then writes back one JSON response line. Any failure after the caller check
 * becomes an error response carrying the current tunnel status. A rejected caller gets no reply.
 */
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using GaltaRex.Client.Shared;

namespace GaltaRex.Client.Service;

/// <summary>
/// The named pipe the GUI talks to — one JSON line per request. ACL: SYSTEM and Administrators
/// get full control, interactive users read/write; every client is also checked to be our own
/// program. The `first instance` option on the first server makes Windows reject it if another
/// server already holds the name.
/// </summary>
public sealed class PipeServer
{
    /// <summary>
    /// Shared by all concurrent handlers. Each response reads Status after its command has run.
    /// </summary>
    private readonly TunnelController _tunnel;

    public PipeServer(TunnelController tunnel) => _tunnel = tunnel;

    public async Task RunAsync(CancellationToken ct)
    {
        // Stays true until a pipe is actually created, so retries after a failure keep the
        // first-instance check.
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe;
            try
            {
                pipe = Create(first);
                first = false;
            }
            catch (Exception ex)
            {
                ServiceLog.Write("could not open the control pipe: " + ex.Message);
                // Waits 5 s before retrying. ContinueWith swallows the cancellation, so the loop
                // condition ends the loop instead of an exception.
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ContinueWith(_ => { });
                continue;
            }

            // On shutdown the unconnected instance is disposed and the loop exits; a client that
            // left before the wait ended costs only its instance.
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            catch (IOException) { await pipe.DisposeAsync(); continue; }
            // Not awaited, so the loop opens the next instance at once. The handler owns the pipe
            // and disposes it.
            _ = Task.Run(() => HandleAsync(pipe));
        }
    }

    private static NamedPipeServerStream Create(bool first)
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The owner is set to SYSTEM only when the service itself runs as SYSTEM.
        using (var me = WindowsIdentity.GetCurrent())
            if (me.IsSystem)
                acl.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));

        // With the flag set, creation throws if another process already holds the name, which
        // sends RunAsync into its retry path.
        var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0);
        // MaxAllowedServerInstances lets one instance per in-flight client exist at the same time.
        return NamedPipeServerStreamAcl.Create("galtarex-service", PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options,
            inBufferSize: 4096, outBufferSize: 4096, pipeSecurity: acl);
    }

    private async Task HandleAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            // One 10 s budget covers both reading the request and writing the reply.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            IpcResponse response;
            try
            {
                // Unlike the failures below, a caller that fails this check is dropped with no
                // response.
                if (!PipePeer.ClientIsUs(pipe))
                {
                    ServiceLog.Write("rejected a pipe client that is not galtarex");
                    return;
                }
                var line = await ReadLineAsync(pipe, timeout.Token);
                // A JSON null is turned into an error here. Malformed JSON, oversize input and
                // timeouts also end up in the catch.
                var req = JsonSerializer.Deserialize<IpcRequest>(line, Ipc.Json) ?? throw new Exception("empty request");
                response = await DispatchAsync(req);
            }
            catch (Exception ex) { response = new IpcResponse { Ok = false, Error = ex.Message, Status = _tunnel.Status }; }

            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(response, Ipc.Json);
                await pipe.WriteAsync(bytes, timeout.Token);
                pipe.WriteByte((byte)'\n');
                await pipe.FlushAsync(timeout.Token);
            }
            catch { /* client vanished */ }
        }
    }

    private async Task<IpcResponse> DispatchAsync(IpcRequest req)
    {
        // Unknown commands return an error without Status. Every other branch reports the status
        // after its action.
        switch (req.Cmd)
        {
            case "status":
                return new IpcResponse { Ok = true, Status = _tunnel.Status };
            case "connect":
                _tunnel.Connect(req);
                return new IpcResponse { Ok = true, Status = _tunnel.Status };
            case "disconnect":
                _tunnel.Disconnect();
                return new IpcResponse { Ok = true, Status = _tunnel.Status };
            case "repair":
                await _tunnel.RepairAsync();
                return new IpcResponse { Ok = true, Status = _tunnel.Status };
            case "log":
                // Only the current log file is tailed, not the rotated .1 copy.
                return new IpcResponse { Ok = true, Log = ServiceLog.Tail(200), Status = _tunnel.Status };
            default:
                return new IpcResponse { Ok = false, Error = "unknown command" };
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        // Caps a request at 16 KB.
        var buffer = new byte[16 * 1024];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length, buffer.Length - length), ct);
            // If the stream ends without a newline, the partial request is still returned.
            if (read == 0) break;
            // Searches only the bytes just read. For example, with length 10 and read 5 it scans
            // indices 10–14, and a newline at 12 returns bytes 0–11 without the newline.
            var nl = Array.IndexOf(buffer, (byte)'\n', length, read);
            length += read;
            if (nl >= 0) return Encoding.UTF8.GetString(buffer, 0, nl);
        }
        // Reached only when all 16 KB filled with no newline.
        if (length >= buffer.Length) throw new Exception("request too large");
        return Encoding.UTF8.GetString(buffer, 0, length);
    }
}
