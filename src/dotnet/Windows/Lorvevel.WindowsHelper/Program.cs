/*
 * Starts the Windows helper: a server, its tray menu, and a WinForms message loop with no window.
 */
namespace Lorvevel.WindowsHelper;
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var server = new LorvevelServer();
        // The tray subscribes to server events before StartAsync, so no status change is missed.
        using var tray = new HelperTray(server);
        _ = server.StartAsync();
        // Runs until the Quit item calls Application.Exit.
        Application.Run();
    }
}
