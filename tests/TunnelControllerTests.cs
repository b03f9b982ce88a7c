/*
 * Exercises TunnelController against the ApiStubFixture server and the WireGuard stub in the
 * repository: a full connect, switch, disconnect and repair cycle, a profile with a bad Endpoint,
 * and a WireGuard location that does not exist. ProfileAsync fetches each profile from the stub
 * API, so every connect uses a config issued by the server. Each test then checks the Status
 * snapshot, and the first also reads the written config file and the service log.
 */
using GaltaRex.Client;
using GaltaRex.Client.Service;
using GaltaRex.Client.Shared;

namespace GaltaRex.Tests;

public class TunnelControllerTests(ApiStubFixture api) : IClassFixture<ApiStubFixture>
{
    private static readonly string WireGuardStub = Path.Combine(RepoRoot(), "stubs", "wireguard");

    /// <summary>
    /// Walks up from the test binary folder until a directory holds GaltaRex.sln, so the tests must
    /// run from somewhere beneath the solution; WebPageTests reuses it.
    /// </summary>
    internal static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "GaltaRex.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    private async Task<string> ProfileAsync(string serverId)
    {
        var client = new ApiClient(api.Url);
        var login = await client.LoginAsync("tunnel-test");
        // The account is marked paid before the token is used for the config request.
        ApiStubFixture.SetPaid("tunnel-test");
        client.SetToken(login.Token);
        return await client.GetWireGuardConfigAsync(serverId);
    }

    [Fact]
    public async Task ConnectsReplacesDisconnectsAndRepairs()
    {
        var tunnel = new TunnelController(WireGuardStub);
        await tunnel.RepairAsync();

        tunnel.Connect(new IpcRequest { Cmd = "connect", Config = await ProfileAsync("de-fra"), KillSwitch = true, ServerId = "de-fra", Label = "Frankfurt" });
        var up = tunnel.Status;
        Assert.Equal(("connected", "de-fra", true, null), (up.State, up.ServerId, up.KillSwitch, up.LastError));
        Assert.NotNull(up.ConnectedAtMs);
        Assert.True(up.RxBytes > 0 && up.TxBytes > 0);
        // The config written to disk must carry PersistentKeepalive = 25, the value
        // WgConfigAndLogTests sees Sanitize produce.
        Assert.Contains("PersistentKeepalive = 25", File.ReadAllText(Path.Combine(TunnelController.DataDir, "galtarex.conf")));

        // Connecting again while connected replaces the tunnel, and the status must show the new
        // server, the new kill switch setting and a higher Revision than the first snapshot.
        tunnel.Connect(new IpcRequest { Cmd = "connect", Config = await ProfileAsync("nl-ams"), KillSwitch = false, ServerId = "nl-ams" });
        var switched = tunnel.Status;
        Assert.Equal(("connected", "nl-ams", false), (switched.State, switched.ServerId, switched.KillSwitch));
        Assert.True(switched.Revision > up.Revision);

        tunnel.Disconnect();
        Assert.Equal("disconnected", tunnel.Status.State);
        await tunnel.RepairAsync();
        Assert.Equal("disconnected", tunnel.Status.State);

        var log = ServiceLog.Tail(20);
        Assert.Contains("connect to nl-ams", log);
        Assert.Contains("tunnel service removed", log);
        Assert.Contains("no galtarex tunnel to remove", log);
    }

    [Fact]
    public async Task BadProfileLeavesItDisconnectedWithTheReason()
    {
        var tunnel = new TunnelController(WireGuardStub);
        // Swaps in an unbracketed IPv6 endpoint, which relies on the us-nyc stub profile holding
        // exactly that Endpoint line; otherwise Replace changes nothing and the connect would not
        // fail.
        var profile = (await ProfileAsync("us-nyc")).Replace("Endpoint = 127.0.0.4:51820", "Endpoint = fe80::1:51820");
        var ex = Assert.Throws<ConfigException>(() => tunnel.Connect(new IpcRequest { Cmd = "connect", Config = profile, ServerId = "us-nyc" }));
        var status = tunnel.Status;
        Assert.Equal(("disconnected", ex.Message), (status.State, status.LastError));
        Assert.Equal("config has an invalid Endpoint", ex.Message);
    }

    [Fact]
    public void MissingWireGuardIsReportedAndLeavesItDisconnected()
    {
        var tunnel = new TunnelController(Path.Combine(Path.GetTempPath(), "no-wireguard-here"));
        // The inline profile uses keys in the 44-character base64 form of a WireGuard key; any
        // exception type is accepted, but its message must become LastError.
        var ex = Assert.ThrowsAny<Exception>(() => tunnel.Connect(new IpcRequest { Cmd = "connect", Config = "[Interface]\nPrivateKey = " + new string('A', 43) + "=\nAddress = 10.0.0.2/32\n[Peer]\nPublicKey = " + new string('B', 43) + "=\nEndpoint = 127.0.0.2:51820\n" }));
        Assert.Equal(("disconnected", ex.Message), (tunnel.Status.State, tunnel.Status.LastError));
    }
}
