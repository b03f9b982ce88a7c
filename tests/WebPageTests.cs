using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GaltaRex.Tests;

/// <summary>The web page in headless Chromium, with tests/web/webview-standin.js in place of WebView2.</summary>
public class WebPageTests
{
    [Fact]
    public void PageSendsInitShowsTheStateAndSendsEachControlsCommand()
    {
        var root = TunnelControllerTests.RepoRoot();
        var dir = Directory.CreateTempSubdirectory("galtarex-web-").FullName;
        // The test works on a temporary copy, so the injected script tag never touches src/web.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "src", "web"))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.Copy(Path.Combine(root, "tests", "web", "webview-standin.js"), Path.Combine(dir, "webview-standin.js"));
        var page = Path.Combine(dir, "index.html");
        // Placing the script right after <head> makes it load before anything else in the page.
        File.WriteAllText(page, File.ReadAllText(page).Replace("<head>", "<head><script src=\"webview-standin.js\"></script>"));

        // --virtual-time-budget lets the page's timers and async work run for up to 10 seconds of
        // virtual time before --dump-dom prints the final DOM. The separate user-data-dir keeps
        // the run off any existing browser profile.
        using var chromium = Process.Start(new ProcessStartInfo("chromium",
        [
            "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--user-data-dir=" + Path.Combine(dir, "profile"),
            "--virtual-time-budget=10000", "--dump-dom", new Uri(page).AbsoluteUri
        ]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is drained in the background while stdout is read to the end, which keeps a full
        // pipe from stalling Chromium; WaitForExit comes after the read for the same reason.
        _ = chromium.StandardError.ReadToEndAsync();
        var dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit();
        // --dump-dom HTML-escapes text, hence the decode. Without RegexOptions.Singleline the dot
        // stops at newlines, so the report must sit on one line.
        var json = WebUtility.HtmlDecode(Regex.Match(dom, "<pre id=\"standin-result\">(.*?)</pre>").Groups[1].Value);
        var result = JsonDocument.Parse(json).RootElement;
        string Text(string name) => result.GetProperty(name).GetRawText();

        Assert.Equal("""{"id":1,"cmd":"app.init"}""", Text("first"));
        Assert.Equal("\"connected · kill switch on\"", Text("status"));
        Assert.Equal("\"Frankfurt\"", Text("server"));
        Assert.Equal("\"203.0.113.7 (protected)\"", Text("exitIp"));
        Assert.Equal("\"↓ 2.0 KB ↑ 512 B\"", Text("traffic"));
        Assert.Equal("2", Text("servers"));
        // Each selector maps to the commands its click sent, as [name, args] arrays. #connect
        // sends vpn.disconnect because the state shown is connected, and the login button sends a
        // login followed by a server list request.
        var expected = new Dictionary<string, string>
        {
            ["#refresh-plan"] = """[["auth.refresh"]]""",
            ["#refresh-servers"] = """[["servers.refresh"]]""",
            ["#servers li:nth-child(2)"] = """[["servers.select",{"serverId":"nl-ams"}]]""",
            ["#connect"] = """[["vpn.disconnect"]]""",
            ["#set-killSwitch"] = """[["settings.set",{"key":"killSwitch","value":false}]]""",
            ["#set-autoConnect"] = """[["settings.set",{"key":"autoConnect","value":true}]]""",
            ["#set-launchOnStartup"] = """[["settings.set",{"key":"launchOnStartup","value":true}]]""",
            ["#repair"] = """[["network.repair"]]""",
            ["#diagnostics"] = """[["diagnostics.copy"]]""",
            ["#minimize"] = """[["window.minimize"]]""",
            ["#close"] = """[["window.close"]]""",
            ["#quit"] = """[["app.quit"]]""",
            ["#site"] = """[["open.external",{"url":"https://galtarex.com/"}]]""",
            ["#logout"] = """[["auth.logout"]]""",
            ["#login-btn"] = """[["auth.login",{"accountId":"4242"}],["servers.list"]]""",
        };
        foreach (var (selector, commands) in expected)
            Assert.Equal((selector, commands), (selector, result.GetProperty("clicks").GetProperty(selector).GetRawText()));
        var notices = result.GetProperty("notices");
        Assert.Equal("the service is not running", notices.GetProperty("#connect").GetString());
        Assert.Equal("network repaired", notices.GetProperty("#repair").GetString());
        Assert.Equal("your plan has ended", result.GetProperty("pushedNotice").GetString());
        Assert.True(result.GetProperty("loginShown").GetBoolean());
    }
}
