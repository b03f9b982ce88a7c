using System.Text.Json;
using GaltaRex.Client;
using GaltaRex.Client.Service;

namespace GaltaRex.Tests;

public class AppControllerTests(ApiStubFixture api) : IClassFixture<ApiStubFixture>
{
    /// <summary>A new app whose settings file, in a folder of its own, points it at the API stand-in.</summary>
    private AppController Fresh()
    {
        var home = Directory.CreateTempSubdirectory("galtarex-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        SettingsStore.Save(new AppSettings { ApiBase = api.Url });
        return new AppController();
    }

    private static JsonElement State(AppController app) => JsonSerializer.SerializeToElement(app.GetState());

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task SignsInPicksServersKeepsSettingsRefreshesPlanAndSignsOut()
    {
        var app = Fresh();
        await app.LoginAsync("1001");
        Assert.True(app.LoggedIn);
        Assert.Equal(3, app.Servers.Count);
        Assert.All(app.Servers, s => Assert.NotNull(s.PingMs));
        Assert.Equal(app.Servers.MinBy(s => s.PingMs)!.Id, State(app).GetProperty("selectedServerId").GetString());

        var other = app.Servers.Last().Id;
        await app.SelectServerAsync(other);
        await app.SetSettingAsync("autoConnect", true);
        await app.SetSettingAsync("killSwitch", true);
        await Assert.ThrowsAsync<Exception>(() => app.SetSettingAsync("darkMode", true));

        var again = new AppController();
        await again.InitAsync();
        var state = State(again);
        Assert.True(state.GetProperty("loggedIn").GetBoolean());
        Assert.Equal(other, state.GetProperty("selectedServerId").GetString());
        Assert.True(state.GetProperty("settings").GetProperty("autoConnect").GetBoolean());
        Assert.True(state.GetProperty("settings").GetProperty("killSwitch").GetBoolean());
        Assert.Equal("none", state.GetProperty("account").GetProperty("planStatus").GetString());

        ApiStubFixture.SetPaid("1001");
        await again.RefreshAccountAsync();
        Assert.Equal("active", State(again).GetProperty("account").GetProperty("planStatus").GetString());

        await again.LogoutAsync();
        Assert.False(again.LoggedIn);
        Assert.Null(SettingsStore.Load().Token);
    }

    [Fact]
    public async Task RefusesToConnectWithoutAnActivePlan()
    {
        var app = Fresh();
        await app.LoginAsync("1002");
        var ex = await Assert.ThrowsAsync<Exception>(app.ConnectAsync);
        Assert.Equal("no active plan — get one at galtarex.com", ex.Message);

        ApiStub.ApiStub.Accounts["1002"].PlanStatus = "expired";
        await app.RefreshAccountAsync();
        ex = await Assert.ThrowsAsync<Exception>(app.ConnectAsync);
        Assert.Equal("your plan has ended — renew at galtarex.com", ex.Message);
    }

    [Fact]
    public async Task ExpiredSessionSignsOut()
    {
        var app = Fresh();
        await app.LoginAsync("1003");
        ApiStub.ApiStub.Sessions.Clear();
        await app.RefreshAccountAsync();
        Assert.False(app.LoggedIn);
        Assert.Null(SettingsStore.Load().Token);
    }

    [Fact]
    public async Task BlankAccountNumberIsRefusedWithTheApisMessage()
    {
        var ex = await Assert.ThrowsAsync<ApiException>(() => Fresh().LoginAsync(" "));
        Assert.Equal("enter your account number", ex.Message);
    }

    [Fact]
    public async Task WithoutTheServiceThePollShowsItNotRunningAndConnectFailsBackToDisconnected()
    {
        var app = Fresh();
        await app.LoginAsync("1006");
        ApiStubFixture.SetPaid("1006");
        await app.RefreshAccountAsync();
        await app.InitAsync();
        await Until(() => !State(app).GetProperty("serviceOk").GetBoolean());
        await Assert.ThrowsAsync<ServiceUnavailableException>(app.ConnectAsync);
        Assert.Equal("disconnected", app.Connection.Status);
        var text = await app.DiagnosticsAsync();
        Assert.Contains("service: not running", text);
        Assert.Contains("service log unavailable", text);
    }

    [Fact]
    public async Task ConnectsSwitchesAppliesKillSwitchDisconnectsAndRepairsThroughTheService()
    {
        await using var service = new TestServiceHost(new TunnelController(Path.Combine(TunnelControllerTests.RepoRoot(), "stubs", "wireguard")));
        var app = Fresh();
        await app.LoginAsync("1004");
        ApiStubFixture.SetPaid("1004");
        await app.RefreshAccountAsync();
        await app.RepairAsync();

        await app.ConnectAsync();
        var first = app.Connection.Server!.Id;
        Assert.Equal(("connected", false), (app.Connection.Status, app.Connection.KillSwitch));
        await Until(() => app.Connection.ExitIp == "127.0.0.1");
        Assert.False(app.Connection.Verified);

        var other = app.Servers.First(s => s.Id != first).Id;
        await app.SelectServerAsync(other);
        Assert.Equal(("connected", other), (app.Connection.Status, app.Connection.Server!.Id));
        await app.SetSettingAsync("killSwitch", true);
        Assert.True(app.Connection.KillSwitch);

        await app.DisconnectAsync();
        Assert.Equal("disconnected", app.Connection.Status);
        Assert.Equal("network repaired: any galtarex tunnel was removed and dns was flushed.", await app.RepairAsync());
        Assert.Contains("connect to " + other, await app.DiagnosticsAsync());
    }

    [Fact]
    public async Task ServiceErrorReachesTheCallerAndLeavesItDisconnected()
    {
        await using var service = new TestServiceHost(new TunnelController(Path.Combine(Path.GetTempPath(), "no-wireguard-here")));
        var app = Fresh();
        await app.LoginAsync("1005");
        ApiStubFixture.SetPaid("1005");
        await app.RefreshAccountAsync();
        var ex = await Assert.ThrowsAsync<Exception>(app.ConnectAsync);
        Assert.Contains("no-wireguard-here", ex.Message);
        Assert.Equal("disconnected", app.Connection.Status);
    }
}
