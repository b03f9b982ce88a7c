/*
 * Holds the signed-in account, the server list, the selected server and the current connection,
 * and turns UI commands into calls on the API client and the tunnel service. Every command and
 * every background status poll ends in Apply, which maps the tunnel's reported state onto a fresh
 * ConnectionState and raises Changed when what the UI shows differs. InitAsync must run first: it
 * starts the endless poll loop, restores the session from the stored token, loads servers and may
 * auto-connect. Settings are saved after each change, and Notice carries user-facing messages with
 * a warning flag.
 */
using GaltaRex.Client.Shared;

namespace GaltaRex.Client;

/// Owns all app state and logic: the thing the webview drives.
public sealed class AppController
{
    /// <summary>
    /// _service is the background service client; _tunnel is whichever tunnel the last connect
    /// picked, starting as _service and set back to it by RepairAsync.
    /// </summary>
    private readonly ITunnel _service = new ServiceClient();
    private readonly AppSettings _settings;
    private readonly ApiClient _api;
    private ITunnel _tunnel;
    private AccountInfo? _account;
    private List<ServerInfo> _servers = new();
    private ConnectionState _conn = new();
    /// <summary>
    /// True while a connect replaces a connected or stalled tunnel, so Apply reports the service's
    /// "connecting" as "switching" until it reaches connected or disconnected.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Starting at -1 makes the first status count as new stats unless its revision is also -1.
    /// </summary>
    private long _lastRevision = -1;
    /// <summary>
    /// Holds the "serverId:connectedAtMs" key of the connection whose exit IP is being or was
    /// checked, so each connection is verified once.
    /// </summary>
    private string? _verifiedFor;
    /// <summary>
    /// An int so InitAsync can claim it atomically with Interlocked.
    /// </summary>
    private int _initialised;
    private bool _serviceOk = true;
    /// <summary>
    /// MinValue leaves a plan check due in the poll loop until a login or account refresh sets it.
    /// </summary>
    private DateTime _lastPlanCheck = DateTime.MinValue;
    /// <summary>
    /// Set from window visibility; the poll loop runs every second while this or TunnelUp is true,
    /// otherwise every four seconds.
    /// </summary>
    private bool _pollFast = true;

    public event Action? Changed;
    public event Action<string, bool>? Notice;

    public AppController()
    {
        _settings = SettingsStore.Load();
        _api = new ApiClient(_settings.ApiBase);
        // The stored token, which may be null, reaches the API client before any call is made.
        _api.SetToken(SettingsStore.GetToken(_settings));
        _tunnel = _service;
        if (_settings.LaunchOnStartup) StartupRegistration.Refresh(true);
    }

    public bool LoggedIn => _account is not null;
    public ConnectionState Connection => _conn;
    /// <summary>
    /// Transitional states count as up, so logout, session end and plan end also tear down a tunnel
    /// that is still starting or switching.
    /// </summary>
    public bool TunnelUp => _conn.Status is "connected" or "stalled" or "connecting" or "switching";

    public void SetForeground(bool visible) => _pollFast = visible;

    public async Task InitAsync()
    {
        // Exchange returns the old value, so only the first caller continues; later calls return
        // at once without a second poll loop.
        if (Interlocked.Exchange(ref _initialised, 1) == 1) return;
        // The poll loop is not awaited and never ends; it starts before login, so service status
        // is tracked even when signed out.
        _ = PollLoopAsync();
        if (SettingsStore.GetToken(_settings) is not null)
        {
            // API failures at startup leave the app signed out instead of failing init; an expired
            // session is handled inside RefreshAccountAsync.
            try { await RefreshAccountAsync(); } catch (ApiException) { }
        }
        if (LoggedIn)
        {
            await LoadServersAsync();
            // One poll first, so Status reflects a tunnel the service already holds and
            // auto-connect happens only when it reports disconnected.
            await PollOnceAsync();
            if (_settings.AutoConnect && _account?.PlanStatus == "active" && _conn.Status == "disconnected")
            {
                // Connect errors become a warning notice instead of aborting init.
                try { await ConnectAsync(); } catch (Exception e) { Notice?.Invoke(e.Message, true); }
            }
        }
        Changed?.Invoke();
    }

    public async Task LoginAsync(string accountId)
    {
        var result = await _api.LoginAsync(accountId);
        _account = result.Account;
        _api.SetToken(result.Token);
        _settings.AccountId = result.Account.AccountId;
        SettingsStore.SetToken(_settings, result.Token);
        SettingsStore.Save(_settings);
        // The login response carries the account, so it counts as a plan check and restarts the
        // 15-minute timer.
        _lastPlanCheck = DateTime.UtcNow;
        await LoadServersAsync();
        Changed?.Invoke();
    }

    public async Task LogoutAsync()
    {
        // The tunnel is brought down before the token is dropped.
        if (TunnelUp) await DisconnectAndWaitAsync();
        _account = null;
        _servers = new();
        _api.SetToken(null);
        _settings.AccountId = null;
        SettingsStore.SetToken(_settings, null);
        SettingsStore.Save(_settings);
        Changed?.Invoke();
    }

    public async Task RefreshAccountAsync()
    {
        try
        {
            var result = await _api.MeAsync();
            _account = result.Account;
            // A renewed token replaces the stored one; a null or empty token leaves the current
            // one in place.
            if (!string.IsNullOrEmpty(result.Token))
            {
                _api.SetToken(result.Token);
                SettingsStore.SetToken(_settings, result.Token);
                SettingsStore.Save(_settings);
            }
            _lastPlanCheck = DateTime.UtcNow;
        }
        catch (SessionExpiredException)
        {
            // An expired session signs the user out locally and, if a tunnel is up, waits for it
            // to come down before warning.
            _account = null;
            _api.SetToken(null);
            SettingsStore.SetToken(_settings, null);
            SettingsStore.Save(_settings);
            if (TunnelUp)
            {
                await DisconnectAndWaitAsync();
                Notice?.Invoke("your session ended, so the vpn was turned off. log in again.", true);
            }
        }
        Changed?.Invoke();
    }

    public async Task<List<ServerInfo>> LoadServersAsync()
    {
        var fresh = await _api.GetServersAsync();
        // While a tunnel is up, fresh servers take the previous ping by id (null for servers not
        // seen before) instead of being measured.
        if (TunnelUp)
        {
            var keep = _servers.ToDictionary(s => s.Id, s => s.PingMs);
            foreach (var s in fresh) s.PingMs = keep.GetValueOrDefault(s.Id);
        }
        else await PingMeter.MeasureAsync(fresh);
        _servers = fresh;
        // With no selection, or a selection no longer listed, the lowest ping wins and unmeasured
        // servers sort last as int.MaxValue; pings 40, null and 25 select the 25 ms server, and an
        // empty list stores null.
        if (_settings.SelectedServerId is null || _servers.All(s => s.Id != _settings.SelectedServerId))
        {
            var best = _servers.OrderBy(s => s.PingMs ?? int.MaxValue).FirstOrDefault();
            _settings.SelectedServerId = best?.Id;
            SettingsStore.Save(_settings);
        }
        Changed?.Invoke();
        return _servers;
    }

    public List<ServerInfo> Servers => _servers;

    public async Task SelectServerAsync(string serverId)
    {
        if (_servers.All(s => s.Id != serverId)) throw new Exception("unknown server");
        // Picking the already selected server does not reconnect; a changed selection while
        // connected or stalled reconnects to it.
        var changed = serverId != _settings.SelectedServerId;
        _settings.SelectedServerId = serverId;
        SettingsStore.Save(_settings);
        Changed?.Invoke();
        if (changed && _conn.Status is "connected" or "stalled") await ConnectAsync();
    }

    public async Task ConnectAsync()
    {
        // Only an active plan may connect; "expired" and every other status get different
        // messages.
        if (_account?.PlanStatus != "active")
            throw new Exception(_account?.PlanStatus == "expired"
                ? "your plan has ended — renew at galtarex.com"
                : "no active plan — get one at galtarex.com");
        // Falls back to the first listed server when the saved selection is gone.
        var server = _servers.FirstOrDefault(s => s.Id == _settings.SelectedServerId)
            ?? _servers.FirstOrDefault()
            ?? throw new Exception("no servers available — check your internet");
        _switching = _conn.Status is "connected" or "stalled";
        // The new state is shown before the config request, so the UI reacts without waiting on
        // the network.
        _conn = new ConnectionState
        {
            Status = _switching ? "switching" : "connecting",
            Server = server,
            KillSwitch = _settings.KillSwitch
        };
        Changed?.Invoke();
        try
        {
            var config = await _api.GetWireGuardConfigAsync(server.Id);
            _tunnel = PickTunnel(config);
            var st = await _tunnel.ConnectAsync(new IpcRequest
            {
                Cmd = "connect", Config = config,
                KillSwitch = _settings.KillSwitch, ServerId = server.Id, Label = server.Label
            });
            // LastServer lets Apply name the server later even if the list no longer contains it.
            _serviceOk = true;
            _settings.LastServer = server;
            SettingsStore.Save(_settings);
            Apply(st);
        }
        catch
        {
            _switching = false;
            // On failure the switch flag is cleared and real service state is polled so the UI
            // does not stay in connecting, then the error goes back to the caller.
            await PollOnceAsync();
            Changed?.Invoke();
            throw;
        }
    }

    public async Task DisconnectAsync() => Apply(await _tunnel.DisconnectAsync());

    public async Task DisconnectAndWaitAsync()
    {
        try
        {
            await DisconnectAsync();
            // Polls every 300 ms for up to 15 seconds until the service reports disconnected; any
            // error ends the wait silently, so callers continue even if the tunnel is not down.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(300);
                var s = await _tunnel.StatusAsync();
                Apply(s);
                if (s.State == "disconnected") break;
            }
        }
        catch { }
    }

    public async Task<string> RepairAsync()
    {
        // Repair goes to the background service, and the active tunnel is reset to it.
        Apply(await _service.RepairAsync());
        _tunnel = _service;
        return "network repaired: any galtarex tunnel was removed and dns was flushed.";
    }

    public async Task SetSettingAsync(string key, bool value)
    {
        switch (key)
        {
            case "autoConnect": _settings.AutoConnect = value; break;
            case "killSwitch": _settings.KillSwitch = value; break;
            case "launchOnStartup":
                // Registration changes before the setting, so if it throws the saved value is
                // untouched.
                StartupRegistration.Set(value);
                _settings.LaunchOnStartup = value;
                break;
            default: throw new Exception("unknown setting");
        }
        SettingsStore.Save(_settings);
        Changed?.Invoke();
        // A kill switch change on a live tunnel reconnects so the service applies it; the state's
        // KillSwitch comes from the service, so a match skips the reconnect.
        if (key == "killSwitch" && _conn.Status is "connected" or "stalled" && _conn.KillSwitch != value)
            await ConnectAsync();
    }

    public async Task<string> DiagnosticsAsync()
    {
        string svc;
        // A failed log fetch is folded into the text so diagnostics still return.
        try { svc = await _service.LogAsync(); } catch (Exception e) { svc = "(service log unavailable: " + e.Message + ")"; }
        var c = _conn;
        return $"galtarex {AppInfo.Version} on {Environment.OSVersion.VersionString}\n" +
               $"connection: {c.Status}, kill switch {(_settings.KillSwitch ? "on" : "off")}\n" +
               $"service: {(_serviceOk ? "ok" : "not running")}\n" +
               $"--- service log ---\n" + svc;
    }

    /// <summary>
    /// Returns the background service whatever the config.
    /// </summary>
    private ITunnel PickTunnel(string config) => _service;

    // ---------- polling ----------

    private async Task PollLoopAsync()
    {
        while (true)
        {
            await PollOnceAsync();
            await Task.Delay((_pollFast || TunnelUp) ? 1000 : 4000);
            // Plan status is refreshed at most every 15 minutes while signed in; the time is set
            // before the call, so a failing refresh is not retried on every tick.
            if (!LoggedIn || DateTime.UtcNow - _lastPlanCheck <= TimeSpan.FromMinutes(15)) continue;
            _lastPlanCheck = DateTime.UtcNow;
            try
            {
                await RefreshAccountAsync();
                // An ended plan tears down a live tunnel and warns.
                if (_account != null && _account.PlanStatus != "active" && TunnelUp)
                {
                    await DisconnectAndWaitAsync();
                    Notice?.Invoke("your plan has ended, so the vpn was turned off. renew at galtarex.com.", true);
                }
            }
            catch { }
        }
    }

    private async Task PollOnceAsync()
    {
        try
        {
            var st = await _tunnel.StatusAsync();
            // Reaching the service after it was unreachable is itself a change for the UI.
            if (!_serviceOk) { _serviceOk = true; Changed?.Invoke(); }
            Apply(st);
        }
        catch (ServiceUnavailableException)
        {
            // The first failure, or one that finds a state other than disconnected, resets the
            // connection and notifies; other errors leave state as is.
            if (_serviceOk || _conn.Status != "disconnected") { _serviceOk = false; _conn = new ConnectionState(); Changed?.Invoke(); }
        }
        catch { }
    }

    private void Apply(TunnelStatus s)
    {
        var prev = _conn.Status;
        // Notices fire only when the revision is new and the status changed, so repeated polls of
        // one state do not repeat them.
        var statsChanged = s.Revision != _lastRevision;
        _lastRevision = s.Revision;
        // Connecting becomes switching during a switch; unknown states become disconnected.
        var status = s.State switch
        {
            "connecting" when !_switching => "connecting",
            "connecting" => "switching",
            "connected" or "stalled" or "disconnecting" => s.State,
            _ => "disconnected"
        };
        if (status is "connected" or "disconnected") _switching = false;

        // The current list is tried first, then LastServer when ids match or the service gave
        // none, then a stub built from the service label.
        var server = _servers.FirstOrDefault(x => x.Id == s.ServerId);
        if (server is null && (_settings.LastServer?.Id == s.ServerId || s.ServerId is null))
            server = _settings.LastServer;
        if (server is null && s.Label is not null) server = new ServerInfo { Id = s.ServerId ?? "", City = s.Label };
        // A reconnect to the same server gets a new ConnectedAtMs, so a new key and a new exit
        // check.
        var key = $"{s.ServerId}:{s.ConnectedAtMs}";
        // Exit IP and Verified carry over only for the same key while connected or stalled.
        var next = new ConnectionState
        {
            Status = status,
            Server = status == "disconnected" ? null : server,
            ConnectedAtMs = s.ConnectedAtMs,
            KillSwitch = s.KillSwitch,
            ExitIp = status is "connected" or "stalled" && _verifiedFor == key ? _conn.ExitIp : null,
            RxBytes = s.RxBytes,
            TxBytes = s.TxBytes,
            Verified = status is "connected" or "stalled" && _verifiedFor == key && _conn.Verified
        };
        // TxBytes, ExitIp and Verified are left out, so a change in those alone raises no Changed.
        var changed = !(next.Status == _conn.Status && next.Server?.Id == _conn.Server?.Id &&
                        next.ConnectedAtMs == _conn.ConnectedAtMs && next.KillSwitch == _conn.KillSwitch && next.RxBytes == _conn.RxBytes);
        _conn = next;

        // Each new connected key starts one background exit check.
        if (status == "connected" && _verifiedFor != key) { _verifiedFor = key; _ = VerifyExitAsync(key); }

        if (statsChanged && prev != status)
        {
            if (status == "disconnected" && s.LastError is not null) Notice?.Invoke(s.LastError, true);
            if (status == "stalled")
                Notice?.Invoke(s.KillSwitch
                    ? "the server stopped answering. the kill switch is blocking traffic until you reconnect or disconnect."
                    : "the server stopped answering. reconnecting or picking another server should fix it.", true);
        }
        if (changed) Changed?.Invoke();
    }

    private async Task VerifyExitAsync(string key)
    {
        if (!ReferenceEquals(_tunnel, _service)) return;
        // Up to three tries, two seconds apart, stopping early when the IP is protected or when
        // the key or connected status changed meanwhile.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var ip = await _api.GetIpAsync();
            if (_verifiedFor != key || _conn.Status != "connected") return;
            if (ip?.Ip is not null)
            {
                // Writes onto the current state object; Apply copies these into its next state
                // while the key matches.
                _conn.ExitIp = ip.Ip;
                _conn.Verified = ip.Protected;
                Changed?.Invoke();
                if (ip.Protected) return;
            }
            await Task.Delay(2000);
        }
    }

    /// <summary>
    /// Anonymous object serialized for the web UI; only the three switchable settings are exposed.
    /// </summary>
    public object GetState() => new
    {
        loggedIn = LoggedIn,
        account = _account,
        connection = _conn,
        selectedServerId = _settings.SelectedServerId,
        settings = new { autoConnect = _settings.AutoConnect, killSwitch = _settings.KillSwitch, launchOnStartup = _settings.LaunchOnStartup },
        version = AppInfo.Version,
        serviceOk = _serviceOk
    };

    public bool TrayTipShown
    {
        get => _settings.TrayTipShown;
        // Each assignment saves settings immediately.
        set { _settings.TrayTipShown = value; SettingsStore.Save(_settings); }
    }
}
