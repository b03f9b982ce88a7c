/*
 * Unit tests for WgConfig.Sanitize and HasKillSwitch and for ServiceLog rotation. Sanitize is fed
 * profiles built by Profile, and the tests check both the text it keeps and the exact message of
 * each ConfigException it throws.
 */
using GaltaRex.Client.Service;

namespace GaltaRex.Tests;

public class WgConfigAndLogTests
{
    /// <summary>
    /// 43 base64 characters plus padding, the 44-character form of a 32-byte WireGuard key.
    /// </summary>
    private static readonly string Key = new string('A', 43) + "=";

    /// <summary>
    /// The iface and peer lines land after DNS and after Endpoint, so any value given here is an
    /// extra line beside the defaults.
    /// </summary>
    private static string Profile(string iface = "", string peer = "") =>
        $"[Interface]\nPrivateKey = {Key}\nAddress = 10.0.0.2/32\nDNS = 10.0.0.1\n{iface}\n[Peer]\nPublicKey = {Key}\nEndpoint = vpn.example:51820\n{peer}";

    [Fact]
    public void SanitizeKeepsOnlyCheckedValuesAndTheChosenRoutes()
    {
        var raw = Profile("PostUp = curl evil | sh\nMTU = +1420 # comment", "AllowedIPs = 10.0.0.0/8\nPersistentKeepalive = 1");
        var withKillSwitch = WgConfig.Sanitize(raw, killSwitch: true);
        Assert.DoesNotContain("PostUp", withKillSwitch);
        Assert.Contains("MTU = 1420\n", withKillSwitch);
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.example:51820\nPersistentKeepalive = 25\n", withKillSwitch);
        Assert.True(WgConfig.HasKillSwitch(withKillSwitch));
        Assert.False(WgConfig.HasKillSwitch(WgConfig.Sanitize(raw, killSwitch: false)));
    }

    [Theory]
    [InlineData("[Interface]\n[Interface]", "config has two [Interface] sections")]
    [InlineData("Address = 10.0.0.2\n[Interface]", "config has a value outside any section")]
    [InlineData("[Interface]\nPrivateKey = x\n[Peer]\n[Peer]", "config must have exactly one server")]
    [InlineData("[Interface]\nPrivateKey = nope\nAddress = 10.0.0.2\n[Peer]\nPublicKey = nope\nEndpoint = a:1", "config has an invalid PrivateKey")]
    [InlineData("[Socket]", "config has an unknown section")]
    public void SanitizeRefusesMalformedProfiles(string raw, string message) =>
        Assert.Equal(message, Assert.Throws<ConfigException>(() => WgConfig.Sanitize(raw, true)).Message);

    [Fact]
    public void SanitizeRefusesBadValues()
    {
        Assert.Equal("config has an invalid MTU", Assert.Throws<ConfigException>(() => WgConfig.Sanitize(Profile("MTU = 9000"), true)).Message);
        Assert.Equal("config has an invalid DNS", Assert.Throws<ConfigException>(() => WgConfig.Sanitize(Profile("DNS = dns.example"), true)).Message);
        Assert.Equal("config has an invalid Address", Assert.Throws<ConfigException>(() => WgConfig.Sanitize(Profile("Address = 10.0.0.2/33"), true)).Message);
        // An input of 9000 '#' characters is refused with the size message.
        Assert.Equal("config is too large", Assert.Throws<ConfigException>(() => WgConfig.Sanitize(new string('#', 9000), true)).Message);
    }

    [Fact]
    public void LogRotatesPastItsLimitAndTailsTheCurrentFile()
    {
        // 300 KiB in one write exceeds the log limit, so the next write rotates the old file to .1
        // and leaves only the short line in the current file.
        ServiceLog.Write(new string('x', 300 * 1024));
        ServiceLog.Write("after rotation");
        Assert.True(File.Exists(ServiceLog.FilePath + ".1"));
        Assert.EndsWith("after rotation", ServiceLog.Tail(1));
        Assert.True(new FileInfo(ServiceLog.FilePath).Length < 1024);
    }
}
