/*
 * The service's one tunnel. It brings the tunnel up and down through WireGuard for Windows' own
 * programs (wireguard.exe installs and removes the tunnel service, wg.exe reports handshakes and
 * traffic) and keeps the state that the client polls. Every change bumps Revision.
 */
using System.Diagnostics;
using System.IO;
using GaltaRex.Client.Shared;

namespace GaltaRex.Client.Service;

public sealed class TunnelController
{
    public const string TunnelName = "galtarex";

    /// <summary>A tunnel whose last handshake is older than this has stopped answering.</summary>
    private const long StallAfterSec = 180;

    /// <summary>The machine-wide data folder: the sanitized profile and the service log.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALTAREX");

    private readonly string _wireGuardDir;
    private readonly object _gate = new();
    private TunnelStatus _status = new();

    /// <summary>wireGuardDir holds wireguard.exe and wg.exe; null means WireGuard's install folder.</summary>
    public TunnelController(string? wireGuardDir = null) =>
        _wireGuardDir = wireGuardDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");

    private static string ConfPath => Path.Combine(DataDir, TunnelName + ".conf");

    /// <summary>The current state, with the handshake and traffic that wg.exe reports while the tunnel is up.</summary>
    public TunnelStatus Status
    {
        get
        {
            lock (_gate)
            {
                if (_status.State is "connecting" or "connected" or "stalled") Observe();
                return Copy(_status);
            }
        }
    }

    /// <summary>Sanitizes the profile and brings the tunnel up with it, replacing any tunnel that is up.</summary>
    public void Connect(IpcRequest req)
    {
        lock (_gate)
        {
            try
            {
                ServiceLog.Write($"connect to {req.ServerId} ({req.Label}), kill switch {(req.KillSwitch ? "on" : "off")}");
                var config = WgConfig.Sanitize(req.Config ?? "", req.KillSwitch);
                if (_status.State != "disconnected") Uninstall();
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(ConfPath, config);
                Run("wireguard.exe", "/installtunnelservice", ConfPath);
                Change(new TunnelStatus
                {
                    State = "connecting", ServerId = req.ServerId, Label = req.Label,
                    KillSwitch = WgConfig.HasKillSwitch(config)
                });
                ServiceLog.Write("tunnel service installed");
            }
            catch (Exception ex)
            {
                ServiceLog.Write("connect failed: " + ex.Message);
                if (_status.State != "disconnected") try { Uninstall(); } catch { }
                Change(new TunnelStatus { LastError = ex.Message });
                throw;
            }
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            if (_status.State == "disconnected") return;
            ServiceLog.Write("disconnect");
            Change(new TunnelStatus { State = "disconnecting", ServerId = _status.ServerId, Label = _status.Label });
            Uninstall();
            Change(new TunnelStatus());
            ServiceLog.Write("tunnel service removed");
        }
    }

    /// <summary>Removes any galtarex tunnel, whatever this service thinks is up, and flushes DNS.</summary>
    public Task RepairAsync() => Task.Run(() =>
    {
        lock (_gate)
        {
            ServiceLog.Write("repair");
            try { Uninstall(); ServiceLog.Write("removed the galtarex tunnel"); }
            catch (Exception ex) { ServiceLog.Write("no galtarex tunnel to remove: " + ex.Message); }
            if (_status.State != "disconnected") Change(new TunnelStatus());
            try { RunProgram("ipconfig", "/flushdns"); ServiceLog.Write("flushed dns"); }
            catch (Exception ex) { ServiceLog.Write("could not flush dns: " + ex.Message); }
        }
    });

    private void Uninstall() => Run("wireguard.exe", "/uninstalltunnelservice", TunnelName);

    /// <summary>
    /// Reads the latest handshake and the traffic: the first handshake makes the tunnel connected,
    /// a handshake older than StallAfterSec makes it stalled, and a tunnel that wg.exe no longer
    /// knows is disconnected.
    /// </summary>
    private void Observe()
    {
        long handshake, rx = 0, tx = 0;
        try
        {
            handshake = Rows("latest-handshakes").Select(r => long.Parse(r[1])).DefaultIfEmpty(0).Max();
            foreach (var r in Rows("transfer")) { rx += long.Parse(r[1]); tx += long.Parse(r[2]); }
        }
        catch (Exception ex)
        {
            ServiceLog.Write("the tunnel went away: " + ex.Message);
            Change(new TunnelStatus { LastError = "the tunnel stopped: " + ex.Message });
            return;
        }
        var s = Copy(_status);
        var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - handshake;
        if (handshake > 0 && s.State == "connecting")
        {
            s.State = "connected";
            s.ConnectedAtMs = handshake * 1000;
            ServiceLog.Write("first handshake: connected");
        }
        else if (s.State == "connected" && age > StallAfterSec) { s.State = "stalled"; ServiceLog.Write("handshakes stopped: stalled"); }
        else if (s.State == "stalled" && age <= StallAfterSec) { s.State = "connected"; ServiceLog.Write("handshakes resumed"); }
        s.RxBytes = rx;
        s.TxBytes = tx;
        if (s.State != _status.State || rx != _status.RxBytes || tx != _status.TxBytes) Change(s);
    }

    /// <summary>The tab-separated rows of `wg show galtarex what`.</summary>
    private IEnumerable<string[]> Rows(string what) =>
        Run("wg.exe", "show", TunnelName, what).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\t'));

    private void Change(TunnelStatus next)
    {
        next.Revision = _status.Revision + 1;
        _status = next;
    }

    private string Run(string program, params string[] args) => RunProgram(Path.Combine(_wireGuardDir, program), args);

    /// <summary>Runs a program to its end and returns what it printed; a non-zero exit throws with its error output.</summary>
    private static string RunProgram(string path, params string[] args)
    {
        var psi = new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new Exception("could not start " + Path.GetFileName(path));
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new Exception($"{Path.GetFileName(path)} failed: {(error.Result.Trim() is { Length: > 0 } e ? e : "exit code " + p.ExitCode)}");
        return output;
    }

    private static TunnelStatus Copy(TunnelStatus s) => new()
    {
        State = s.State, Revision = s.Revision, ServerId = s.ServerId, Label = s.Label, ConnectedAtMs = s.ConnectedAtMs,
        KillSwitch = s.KillSwitch, RxBytes = s.RxBytes, TxBytes = s.TxBytes, LastError = s.LastError
    };
}
