/*
 * The client's start: creates the AppController and the MainWindow that shows it, and keeps a tray
 * icon that brings the window back and offers quit.
 */
using System.Windows;
using Forms = System.Windows.Forms;

namespace GaltaRex.Client;

public partial class App : Application
{
    private Forms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var controller = new AppController();
        var window = new MainWindow(controller);

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open GALTAREX", null, (_, _) => window.ShowFromTray());
        menu.Items.Add("Quit", null, (_, _) => window.RequestQuit());
        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, Text = "GALTAREX", ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, args) => { if (args.Button == Forms.MouseButtons.Left) window.ShowFromTray(); };

        // The first hide to the tray tells once where the app went.
        window.HiddenToTray += () =>
        {
            if (controller.TrayTipShown) return;
            _tray.ShowBalloonTip(5000, "GALTAREX", "galtarex keeps running here and the vpn stays on. quit from this icon's menu.", Forms.ToolTipIcon.Info);
            controller.TrayTipShown = true;
        };
        window.QuitRequested += () =>
        {
            window.AllowClose = true;
            window.Close();
            _tray.Dispose();
            Shutdown();
        };
        window.Show();
    }
}
