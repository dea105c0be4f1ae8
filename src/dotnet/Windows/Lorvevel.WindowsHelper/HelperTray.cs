/*
 * Builds the tray icon and its menu around one LorvevelServer. The menu shows status and pairing
 * code and lets the user switch system actions, start at login, a new code and quit. Menu clicks
 * change the server directly. Server events can arrive on other threads, so they are posted back
 * to the UI thread that built the tray.
 */
namespace Lorvevel.WindowsHelper;
internal sealed class HelperTray : IDisposable
{
    private readonly ContextMenuStrip menu = new();
    private readonly NotifyIcon icon = new() { Icon = SystemIcons.Application };
    public HelperTray(LorvevelServer server)
    {
        var status = new ToolStripMenuItem(Localizer.Get("starting")) { Enabled = false };
        var pairingCode = new ToolStripMenuItem(Localizer.Format("pairingCode", server.PairingCode)) { Enabled = false };
        var allowActions = new ToolStripMenuItem(Localizer.Get("allowActions")) { CheckOnClick = true, Checked = server.AllowSystemActions };
        allowActions.CheckedChanged += (_, _) => server.AllowSystemActions = allowActions.Checked;
        // Shows what the settings store holds, not what this menu last set.
        var startAtLogin = new ToolStripMenuItem(Localizer.Get("startAtLogin")) { Checked = HelperSettings.LoadStartAtLogin() };
        startAtLogin.Click += (_, _) =>
        {
            // Tries to save the opposite of the current check state. Afterwards the check mark is
            // read back from the settings, so it stays correct even when saving fails.
            if (!HelperSettings.SaveStartAtLogin(!startAtLogin.Checked))
            {
                MessageBox.Show(Localizer.Get("startupFailed"));
            }
            startAtLogin.Checked = HelperSettings.LoadStartAtLogin();
        };
        menu.Items.AddRange(new ToolStripItem[]
        {
            status,
            pairingCode,
            new ToolStripSeparator(),
            allowActions,
            startAtLogin,
            new ToolStripMenuItem(Localizer.Get("newCode"), null, (_, _) => server.RotatePairingCode()),
            new ToolStripMenuItem(Localizer.Get("quit"), null, (_, _) =>
            {
                server.Dispose();
                // The icon is hidden before exiting so it does not stay in the notification area.
                icon.Visible = false;
                Application.Exit();
            })
        });
        // Must be built on the UI thread. Creating the menu strip, a WinForms control, installs
        // the WinForms synchronization context there.
        var userInterface = SynchronizationContext.Current!;
        // Post queues each update to the UI thread, which owns the menu items.
        server.StatusChanged += text => userInterface.Post(_ => status.Text = text, null);
        server.PairingCodeChanged += code => userInterface.Post(_ => pairingCode.Text = Localizer.Format("pairingCode", code), null);
        icon.ContextMenuStrip = menu;
        icon.Visible = true;
    }
    public void Dispose()
    {
        icon.Dispose();
        menu.Dispose();
    }
}
