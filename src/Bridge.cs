/*
 * Carries JSON messages between the web UI and AppController: each request holds an id, a command
 * and optional args, and gets a reply with the same id and either data or an error message.
 * Commands map to controller calls, window actions, a clipboard copy or opening an allowed link.
 * Changed events become coalesced "state" pushes and Notice events become "notice" pushes, and
 * every outgoing post runs on the window dispatcher.
 */
using System.Text.Json;
using GaltaRex.Client.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace GaltaRex.Client;

/// Receives commands from the embedded webview, pushes state changes into it.
public class Bridge
{
    private readonly MainWindow _window;
    private readonly CoreWebView2 _core;
    private readonly AppController _app;
    /// <summary>
    /// 1 while a state push waits on the dispatcher, so a burst of Changed events sends one push.
    /// </summary>
    private int _pushQueued;

    public Bridge(MainWindow window, CoreWebView2 core, AppController app)
    {
        _window = window;
        _core = core;
        _app = app;
        _app.Changed += QueueStatePush;
        _app.Notice += (message, warning) => PushEvent("notice", new { message, warning });
    }

    /// <summary>
    /// Outgoing payloads are written in camelCase to match the web side.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// async void because it is an event handler; every exception is caught and returned as an
    /// error reply.
    /// </summary>
    public async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the app's own pages may talk to the client, never the pages it navigates to.
        if (!e.Source.StartsWith("https://app.galtarex/", StringComparison.Ordinal)) return;
        // Stays 0 if parsing fails before the id is read, so that error reply carries id 0.
        int id = 0;
        try
        {
            var msg = JsonSerializer.Deserialize<JsonElement>(e.TryGetWebMessageAsString());
            id = msg.GetProperty("id").GetInt32();
            var cmd = msg.GetProperty("cmd").GetString() ?? "";
            // Missing args become a default JsonElement, which Str rejects as not an object.
            var args = msg.TryGetProperty("args", out var a) ? a : default;
            var result = await HandleAsync(cmd, args);
            Post(new { id, ok = true, data = result });
        }
        catch (Exception ex)
        {
            Post(new { id, ok = false, error = ex.Message });
        }
    }

    private void Post(object payload)
    {
        var json = JsonSerializer.Serialize(payload, Json);
        // Replies and pushes can come from background continuations, so posting moves to the UI
        // thread; post errors are dropped.
        _window.Dispatcher.BeginInvoke(() =>
        {
            try { _core.PostWebMessageAsJson(json); } catch { }
        });
    }

    private void PushEvent(string name, object data) => Post(new { @event = name, data });

    private void QueueStatePush()
    {
        if (Interlocked.Exchange(ref _pushQueued, 1) == 1) return;
        _window.Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before state is read, so a change arriving during the push
            // queues another one.
            Interlocked.Exchange(ref _pushQueued, 0);
            PushEvent("state", _app.GetState());
        });
    }

    /// <summary>
    /// Reads a required string argument; absent, non-string or over-length values throw and become
    /// error replies.
    /// </summary>
    private static string Str(JsonElement args, string name, int max = 200)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            throw new Exception("missing " + name);
        var s = v.GetString() ?? "";
        if (s.Length > max) throw new Exception(name + " is too long");
        return s;
    }

    private async Task<object?> HandleAsync(string cmd, JsonElement args)
    {
        switch (cmd)
        {
            case "window.minimize": _window.WindowState = System.Windows.WindowState.Minimized; return null;
            case "window.close": _window.Close(); return null;
            case "app.quit": _window.RequestQuit(); return null;

            case "open.external":
                var url = Str(args, "url", 500);
                // Only URLs starting with an allowlisted prefix are opened, compared ordinally.
                if (!ExternalAllowlist.Any(prefix => url.StartsWith(prefix, StringComparison.Ordinal)))
                    throw new Exception("blocked link");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return null;

            case "state.get": return _app.GetState();
            case "app.init": await _app.InitAsync(); return _app.GetState();

            case "auth.login": await _app.LoginAsync(Str(args, "accountId", 40)); return _app.GetState();
            case "auth.logout": await _app.LogoutAsync(); return _app.GetState();
            case "auth.refresh": await _app.RefreshAccountAsync(); return _app.GetState();

            case "servers.list": return _app.Servers;
            case "servers.refresh": return await _app.LoadServersAsync();
            case "servers.select": await _app.SelectServerAsync(Str(args, "serverId", 32)); return _app.GetState();

            case "vpn.connect": await _app.ConnectAsync(); return _app.GetState();
            case "vpn.disconnect": await _app.DisconnectAsync(); return _app.GetState();

            case "settings.set":
                var key = Str(args, "key", 40);
                // Anything other than JSON true, including a missing value, means false.
                var value = args.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.True;
                await _app.SetSettingAsync(key, value);
                return _app.GetState();

            case "network.repair":
                return new { message = await _app.RepairAsync() };

            case "diagnostics.copy":
                var text = await _app.DiagnosticsAsync();
                // The clipboard needs the UI thread, so the copy runs there synchronously before
                // replying.
                _window.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text));
                return null;

            default: throw new Exception("unknown command: " + cmd);
        }
    }

    private static readonly string[] ExternalAllowlist = ["https://galtarex.com/"];
}
