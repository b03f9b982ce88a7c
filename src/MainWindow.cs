using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GaltaRex.Client;

/// <summary>
/// The main window: a thin shell around the WebView2 that loads the app UI.
/// Closing it hides the window to the tray rather than quitting.
/// </summary>
public partial class MainWindow : Window
{
    public const string AppOrigin = "https://app.galtarex";

    private readonly AppController _controller;
    private Bridge? _bridge;
    private bool _webReady;
    public bool AllowClose { get; set; }

    public event Action? QuitRequested;
    public event Action? HiddenToTray;

    public MainWindow(AppController controller)
    {
        _controller = controller;
        InitializeComponent();
        Loaded += OnLoaded;

        // foreground = window both visible AND not minimized
        IsVisibleChanged += (_, _) => _controller.SetForeground(IsVisible && WindowState != WindowState.Minimized);
        StateChanged += (_, _) => _controller.SetForeground(IsVisible && WindowState != WindowState.Minimized);
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
    }

    public void RequestQuit() => QuitRequested?.Invoke();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose && _controller.LoggedIn)
        {
            // stay in the tray; the VPN keeps running
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
        }
        else if (!AllowClose)
        {
            e.Cancel = true;
            QuitRequested?.Invoke();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_webReady) return;
        _webReady = true;

        var web = Path.Combine(AppContext.BaseDirectory, "web");
        var userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GALTAREX", "WebView2");

        CoreWebView2Environment env;
        try
        {
            env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "GALTAREX needs the Microsoft Edge WebView2 Runtime, which is missing on this PC.\n\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start GALTAREX again.",
                "GALTAREX", MessageBoxButton.OK, MessageBoxImage.Error);
            RequestQuit();
            return;
        }

        var core = Web.CoreWebView2;
        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreHostObjectsAllowed = false;     // Bridge reaches JS via PostWebMessage, not host objects
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.AreDevToolsEnabled = false;
        try { s.IsNonClientRegionSupportEnabled = true; } catch (NotImplementedException) { }

        core.NavigationStarting += (_, args) =>
        {
            if (!args.Uri.StartsWith(AppOrigin + "/", StringComparison.Ordinal))
                args.Cancel = true;
        };
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.DownloadStarting += (_, args) => args.Cancel = true;

        core.SetVirtualHostNameToFolderMapping("app.galtarex", web, CoreWebView2HostResourceAccessKind.DenyCors);

        _bridge = new Bridge(this, core, _controller);
        core.WebMessageReceived += _bridge.OnWebMessageReceived;
        core.Navigate(AppOrigin + "/index.html");
    }
}
