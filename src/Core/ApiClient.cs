/*
 * Wraps the app's HTTP endpoints under one base URL. Every public call builds its request through
 * Request, which adds the bearer token stored by SetToken, and sends it through SendAsync, which
 * retries once on any exception. SendJson and MeAsync turn failed statuses into ApiException,
 * using the JSON "error" field when present or a fixed fallback message. LoginAsync does not store
 * the token it returns, so callers must pass it to SetToken before later requests will carry it.
 * GetIpAsync swallows every failure and returns null instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GaltaRex.Client;

/// <summary>Client for the user-facing /api/app/ endpoints.</summary>
public class ApiClient
{
    public const string DefaultBaseUrl = "https://service.example";

    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private string? _token;

    public ApiClient(string? baseUrl = null)
    {
        // The 20-second Timeout applies to each attempt, so a call that fails twice can take about
        // 40.8 seconds. Pooled connections are not reused after 30 seconds, or after 15 seconds
        // idle.
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = System.TimeSpan.FromSeconds(30),
            PooledConnectionIdleTimeout = System.TimeSpan.FromSeconds(15),
        })
        { Timeout = System.TimeSpan.FromSeconds(20) };
        _baseUrl = baseUrl ?? DefaultBaseUrl;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GALTAREX-Windows/" + AppInfo.Version);
    }

    public string BaseUrl => _baseUrl;

    public void SetToken(string? token) => _token = token;

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, _baseUrl + path);
        // The token is read each time a request is built, so a retry also picks up a token changed
        // in between.
        if (_token != null) req.Headers.Add("Authorization", "Bearer " + _token);
        return req;
    }

    /// <summary>
    /// If the body is not JSON, or "error" is missing, empty or not a string, the exception is
    /// caught and the fallback message is used.
    /// </summary>
    private static async Task<ApiException> ErrorFrom(HttpResponseMessage res, string fallback)
    {
        try
        {
            var body = await res.Content.ReadFromJsonAsync<JsonElement>();
            if (body.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } msg)
                return new ApiException(msg);
        }
        catch { }
        return new ApiException(fallback);
    }

    // transient network failures (tunnel transitions, DNS hiccups) happen every time the
    // VPN reconnects — one retry after 800ms makes those invisible to the user
    private async Task<HttpResponseMessage> SendAsync(System.Func<HttpRequestMessage> make)
    {
        // Each attempt calls make again because an HttpRequestMessage cannot be sent twice. Error
        // statuses do not throw here, so only exceptions such as timeouts trigger the retry.
        try { return await _http.SendAsync(make()); }
        catch (System.Exception)
        {
            await Task.Delay(800);
            try { return await _http.SendAsync(make()); }
            catch (System.Exception) { throw new ApiException("could not reach service.example — check your internet"); }
        }
    }

    private async Task<T> SendJson<T>(System.Func<HttpRequestMessage> make, string errorFallback)
    {
        using var res = await SendAsync(make);
        if (!res.IsSuccessStatusCode) throw await ErrorFrom(res, errorFallback);
        // A body of literal JSON null becomes "bad response".
        return await res.Content.ReadFromJsonAsync<T>() ?? throw new ApiException("bad response");
    }

    public Task<LoginResult> LoginAsync(string accountId) =>
        SendJson<LoginResult>(() =>
        {
            var req = Request(HttpMethod.Post, "/api/app/login");
            req.Content = JsonContent.Create(new { accountId });
            return req;
        }, "login failed");

    public async Task<MeResult> MeAsync()
    {
        using var res = await SendAsync(() => Request(HttpMethod.Get, "/api/app/me"));
        // 401 is checked before the general status test, so callers can catch
        // SessionExpiredException separately from other ApiExceptions.
        if (res.StatusCode == HttpStatusCode.Unauthorized) throw new SessionExpiredException();
        if (!res.IsSuccessStatusCode) throw await ErrorFrom(res, "could not check your plan");
        return await res.Content.ReadFromJsonAsync<MeResult>() ?? throw new ApiException("bad response");
    }

    public Task<List<ServerInfo>> GetServersAsync() =>
        SendJson<List<ServerInfo>>(() => Request(HttpMethod.Get, "/api/app/servers"), "could not load servers");

    public async Task<string> GetWireGuardConfigAsync(string serverId)
    {
        using var res = await SendAsync(() =>
        {
            var req = Request(HttpMethod.Post, "/api/app/config");
            req.Content = JsonContent.Create(new { serverId });
            return req;
        });
        if (!res.IsSuccessStatusCode) throw await ErrorFrom(res, "could not fetch config");
        // The config body is returned as raw text, not parsed.
        return await res.Content.ReadAsStringAsync();
    }

    /// <summary>Public exit IP check. null if unreachable.</summary>
    public async Task<IpResult?> GetIpAsync()
    {
        try
        {
            // When both attempts fail, SendAsync throws ApiException, which the catch below also
            // turns into null.
            using var res = await SendAsync(() => Request(HttpMethod.Get, "/api/app/ip"));
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadFromJsonAsync<IpResult>();
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// Token and Account default to non-null values, so a response that omits them still
    /// deserializes.
    /// </summary>
    public class LoginResult
    {
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("account")] public AccountInfo Account { get; set; } = new();
    }

    public class MeResult
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("account")] public AccountInfo Account { get; set; } = new();
    }

    public class IpResult
    {
        [JsonPropertyName("ip")] public string? Ip { get; set; }
        [JsonPropertyName("protected")] public bool Protected { get; set; }
        [JsonPropertyName("location")] public string? Location { get; set; }
    }
}

public class ApiException : System.Exception
{
    public ApiException(string message) : base(message) { }
}

public class SessionExpiredException : ApiException
{
    public SessionExpiredException() : base("session expired — log in again") { }
}

public static class AppInfo
{
    /// <summary>
    /// ToString(3) keeps major.minor.build, and an assembly with no version gives "0.0.0".
    /// </summary>
    public static string Version =>
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
