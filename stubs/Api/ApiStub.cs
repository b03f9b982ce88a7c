/*
 * Stand-in for the GaltaRex account API (sign-in, plan, servers, WireGuard profiles, exit IP), so
 * that the client runs and is tested without the real one. It is also a billing stand-in: every
 * account it creates is unpaid, and nothing in it makes one paid.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace GaltaRex.ApiStub;

public class StubAccount
{
    public string AccountId { get; set; } = "";
    public string PlanStatus { get; set; } = "none";
}

public record StubServer(string Id, string Label, string City, string Host);

public record LoginBody(string? AccountId);

public record ConfigBody(string? ServerId);

public static class ApiStub
{
    /// <summary>Accounts by account number, created unpaid at their first sign-in.</summary>
    public static readonly ConcurrentDictionary<string, StubAccount> Accounts = new();

    /// <summary>Account numbers by session token.</summary>
    public static readonly ConcurrentDictionary<string, string> Sessions = new();

    /// <summary>Loopback hosts, so that pings answer; the client's own 127.0.0.1 is none of them.</summary>
    public static readonly StubServer[] Servers =
    [
        new("de-fra", "Frankfurt", "Frankfurt", "127.0.0.2"),
        new("nl-ams", "Amsterdam", "Amsterdam", "127.0.0.3"),
        new("us-nyc", "New York", "New York", "127.0.0.4"),
    ];

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/api/app/login", (LoginBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.AccountId))
                return Results.BadRequest(new { error = "enter your account number" });
            var account = Accounts.GetOrAdd(body.AccountId.Trim(), id => new StubAccount { AccountId = id });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Sessions[token] = account.AccountId;
            return Results.Ok(new { token, account = Shape(account) });
        });

        app.MapGet("/api/app/me", (HttpRequest req) =>
            AccountOf(req) is { } account
                ? Results.Ok(new { account = Shape(account) })
                : Results.Json(new { error = "session expired" }, statusCode: 401));

        app.MapGet("/api/app/servers", () => Servers.Select(s => new { id = s.Id, label = s.Label, city = s.City, host = s.Host }));

        app.MapPost("/api/app/config", (HttpRequest req, ConfigBody body) =>
        {
            if (AccountOf(req) is not { } account) return Results.Json(new { error = "log in first" }, statusCode: 401);
            if (account.PlanStatus != "active") return Results.Json(new { error = "no active plan" }, statusCode: 403);
            if (Servers.FirstOrDefault(s => s.Id == body.ServerId) is not { } server)
                return Results.NotFound(new { error = "unknown server" });
            return Results.Text(
                "[Interface]\n" +
                $"PrivateKey = {Key()}\n" +
                $"Address = 10.64.{RandomNumberGenerator.GetInt32(256)}.{RandomNumberGenerator.GetInt32(1, 255)}/32\n" +
                "DNS = 10.64.0.1\n\n" +
                "[Peer]\n" +
                $"PublicKey = {Key()}\n" +
                "AllowedIPs = 0.0.0.0/0, ::/0\n" +
                $"Endpoint = {server.Host}:51820\n");
        });

        app.MapGet("/api/app/ip", (HttpContext ctx) =>
        {
            var ip = ctx.Connection.RemoteIpAddress is { } a && a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : ctx.Connection.RemoteIpAddress;
            var server = Servers.FirstOrDefault(s => IPAddress.Parse(s.Host).Equals(ip));
            return new { ip = ip?.ToString(), @protected = server is not null, location = server?.City };
        });

        return app;
    }

    private static object Shape(StubAccount account) => new { accountId = account.AccountId, planStatus = account.PlanStatus };

    private static StubAccount? AccountOf(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && Sessions.TryGetValue(auth[7..], out var id) ? Accounts.GetValueOrDefault(id) : null;
    }

    /// <summary>A fresh WireGuard key: 32 random bytes in base64.</summary>
    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
