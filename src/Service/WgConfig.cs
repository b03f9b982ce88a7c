/*
 * Parses a WireGuard-style profile into one interface section and its peer sections. It then
 * writes a fresh profile that holds only values that passed checks, and throws ConfigException on
 * malformed, missing, oversized or wrongly sectioned input. The caller's flag sets the route list,
 * not the profile, and keepalive is fixed. HasKillSwitch reads that choice back from Sanitize's
 * output by looking for the all-IPv4 route.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using GaltaRex.Client.Shared;

namespace GaltaRex.Client.Service;

/// <summary>
/// Turns the wg-quick profile the server issues into the sanitized text
/// handed to the tunnel service.
/// </summary>
public static partial class WgConfig
{
    /// <summary>Route to everything: the kill-switch.</summary>
    public const string KillSwitchRoutes = "0.0.0.0/0, ::/0";

    /// <summary>
    /// Route to the two halves of everything - what a split-routes client
    /// holds instead of a default route.
    /// </summary>
    public const string PlainRoutes = "0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1";

    /// <summary>
    /// Written unconditionally into every peer section, replacing whatever keepalive the server
    /// sent.
    /// </summary>
    public const int KeepaliveSec = 25;

    /// <summary>42 key characters, then one of the 16 for the final 2 bits, then '='.</summary>
    [GeneratedRegex("^[A-Za-z0-9+/]{42}[AEIMQUYcgkosw480]=$")]
    private static partial Regex KeyRegex();

    /// <summary>
    /// Allows only letters, digits, dots and hyphens, so an unbracketed IPv6 host such as "fe80::1"
    /// fails because of its colons.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9.-]{1,253}$")]
    private static partial Regex HostRegex();

    /// <summary>
    /// Validates and reassembles a config. Everything client-controlled is
    /// dropped except the route policy and the keys the server issued -
    /// PresharedKey and MTU asked from the client's side; PostUp/Script/
    /// Table/SaveConfig/ListenPort have no place in a consumer tunnel.
    /// </summary>
    public static string Sanitize(string raw, bool killSwitch)
    {
        // The size is checked before any parsing, so oversized input is rejected without splitting
        // or matching.
        if (raw.Length > 8192)
            throw new ConfigException("config is too large");

        // Keys compare case-insensitively, so "privatekey" and "PrivateKey" land in the same slot.
        Dictionary<string, string> iface = new(StringComparer.OrdinalIgnoreCase);
        List<Dictionary<string, string>> peers = [];
        Dictionary<string, string>? current = null;
        bool sawIface = false;

        // A Windows line ending leaves '\r' on each line, and the Trim below removes it.
        foreach (string rawLine in raw.Split('\n'))
        {
            string line = rawLine;
            // Everything from the first '#' onward is discarded as a comment before the line is
            // examined.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase))
            {
                // A second [Interface] is rejected here, but extra [Peer] sections are collected
                // and rejected only after parsing.
                if (sawIface) throw new ConfigException("config has two [Interface] sections");
                sawIface = true;
                current = iface;
                continue;
            }
            if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
            {
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                peers.Add(current);
                continue;
            }
            if (line.StartsWith('[')) throw new ConfigException("config has an unknown section");
            // A key line that comes before any section header has nowhere to go.
            if (current is null) throw new ConfigException("config has a value outside any section");

            int eq = line.IndexOf('=');
            // eq is -1 when there is no '=' and 0 when the key is empty. Splitting at the first
            // '=' keeps base64 padding, so "PrivateKey = abc=" yields the value "abc=".
            if (eq <= 0) throw new ConfigException("config has a malformed line");
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..].Trim();
            current[key] = current.TryGetValue(key, out string? existing)
                ? existing + ", " + value
                : value;
        }

        if (!sawIface) throw new ConfigException("config has no [Interface]");
        // Zero peers and two or more peers are both refused.
        if (peers.Count != 1) throw new ConfigException("config must have exactly one server");
        Dictionary<string, string> peer = peers[0];

        StringBuilder sb = new();
        sb.Append("[Interface]\n");
        // Only the named keys are read back out, so any other key in either section is silently
        // dropped.
        sb.Append("PrivateKey = ").Append(Key(iface, "PrivateKey", required: true)).Append('\n');
        sb.Append("Address = ").Append(CidrList(Required(iface, "Address"), "Address")).Append('\n');
        if (iface.TryGetValue("DNS", out string? dns))
            sb.Append("DNS = ").Append(IpList(dns)).Append('\n');
        if (iface.TryGetValue("MTU", out string? mtu))
        {
            // MTU must lie between 1280 and 1500 inclusive. The parsed integer is written instead
            // of the raw text, which normalizes input such as "+1420".
            if (!int.TryParse(mtu, out int m) || m is < 1280 or > 1500)
                throw new ConfigException("config has an invalid MTU");
            sb.Append("MTU = ").Append(m).Append('\n');
        }

        sb.Append("\n[Peer]\n");
        sb.Append("PublicKey = ").Append(Key(peer, "PublicKey", required: true)).Append('\n');
        string? psk = Key(peer, "PresharedKey", required: false);
        if (psk is not null)
            sb.Append("PresharedKey = ").Append(psk).Append('\n');
        // Any AllowedIPs the server sent is ignored and replaced by the chosen policy.
        sb.Append("AllowedIPs = ").Append(killSwitch ? KillSwitchRoutes : PlainRoutes).Append('\n');
        sb.Append("Endpoint = ").Append(Endpoint(Required(peer, "Endpoint"))).Append('\n');
        sb.Append("PersistentKeepalive = ").Append(KeepaliveSec).Append('\n');

        return sb.ToString();
    }

    /// <summary>
    /// Whether a sanitized config routes everything - what the kill-switch
    /// really is.
    /// </summary>
    public static bool HasKillSwitch(string config) => config.Contains("0.0.0.0/0");

    private static string Required(Dictionary<string, string> section, string key)
    {
        // An empty value such as "Address =" counts as missing.
        if (!section.TryGetValue(key, out string? value) || value.Length == 0)
            throw new ConfigException("config is missing " + key);
        return value;
    }

    private static string? Key(Dictionary<string, string> section, string name, bool required)
    {
        if (!section.TryGetValue(name, out string? value))
        {
            if (!required) return null;
            throw new ConfigException("config is missing " + name);
        }
        if (!KeyRegex().IsMatch(value))
            throw new ConfigException("config has an invalid " + name);
        return value;
    }

    private static string CidrList(string value, string what)
    {
        List<string> parts = Split(value);
        // Between one and four entries are accepted.
        if (parts.Count is 0 or > 4)
            throw new ConfigException("config has an invalid " + what);
        foreach (string part in parts)
        {
            int slash = part.IndexOf('/');
            // An entry without '/' is accepted as a bare address. With a prefix, only the part
            // before the slash is parsed as the IP.
            if (!IPAddress.TryParse(slash < 0 ? part : part[..slash], out IPAddress? ip))
                throw new ConfigException("config has an invalid " + what);
            if (slash >= 0)
            {
                int bits = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
                if (!int.TryParse(part[(slash + 1)..], out int prefix) || prefix < 0 || prefix > bits)
                    throw new ConfigException("config has an invalid " + what);
            }
        }
        // Entries keep their original text but are rejoined with ", ", so "a,b" becomes "a, b".
        return string.Join(", ", parts);
    }

    /// <summary>
    /// DNS entries must be bare IP addresses, so prefixes and host names fail.
    /// </summary>
    private static string IpList(string value)
    {
        List<string> parts = Split(value);
        if (parts.Count is 0 or > 4)
            throw new ConfigException("config has an invalid DNS");
        foreach (string part in parts)
            if (!IPAddress.TryParse(part, out _))
                throw new ConfigException("config has an invalid DNS");
        return string.Join(", ", parts);
    }

    /// <summary>host:port, host may be an IP literal in brackets.</summary>
    private static string Endpoint(string value)
    {
        string host;
        string portText;
        if (value.StartsWith('['))
        {
            // For "[fd00::1]:51820", close is 8, which gives the host "fd00::1" and the port text
            // "51820".
            int close = value.IndexOf("]:", StringComparison.Ordinal);
            if (close < 0) throw new ConfigException("config has an invalid Endpoint");
            host = value[1..close];
            portText = value[(close + 2)..];
            if (!IPAddress.TryParse(host, out _))
                throw new ConfigException("config has an invalid Endpoint");
        }
        else
        {
            // The last colon separates the port. A value that starts with ':' has an empty host
            // and is rejected.
            int colon = value.LastIndexOf(':');
            if (colon <= 0) throw new ConfigException("config has an invalid Endpoint");
            host = value[..colon];
            portText = value[(colon + 1)..];
            if (!HostRegex().IsMatch(host))
                throw new ConfigException("config has an invalid Endpoint");
        }
        if (!int.TryParse(portText, out int port) || port is < 1 or > 65535)
            throw new ConfigException("config has an invalid Endpoint");
        // After validation the original text is returned unchanged.
        return value;
    }

    /// <summary>
    /// Empty pieces are dropped, so "a,,b" yields two entries and " , " yields none.
    /// </summary>
    private static List<string> Split(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

/// <summary>
/// Every validation failure in Sanitize surfaces as this type, carrying a message that names the
/// offending field.
/// </summary>
public class ConfigException(string message) : Exception(message);
