/*
 * Maps action names to Windows command lines and starts them. It also finds windowed apps that
 * used much CPU over the last second, excluding the helper itself.
 */
using System.Diagnostics;
namespace Lorvevel.WindowsHelper;
internal static class SystemActionExecutor
{
    private static readonly IReadOnlyDictionary<string, (string FileName, string Arguments)> Commands =
        new Dictionary<string, (string FileName, string Arguments)>
        {
            // The tests expect each logged line to be FileName, a space, then Arguments.
            ["sleep"] = ("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0"),
            ["lock"] = ("rundll32.exe", "user32.dll,LockWorkStation"),
            ["logOut"] = ("shutdown.exe", "/l"),
            ["restart"] = ("shutdown.exe", "/r /t 0"),
            ["shutDown"] = ("shutdown.exe", "/s /t 0")
        };
    public static bool IsSupported(string action) => Commands.ContainsKey(action);
    public static void Perform(string action)
    {
        // An unknown action does nothing and raises no error.
        if (Commands.TryGetValue(action, out var command))
        {
            // Starts the command and drops the process handle without waiting for it.
            Process.Start(new ProcessStartInfo(command.FileName, command.Arguments) { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
    }
    public static bool IsApp(Process process)
    {
        // Counts only processes that have a main window and whose name does not start with
        // "Lorvevel". A process that has exited or cannot be read counts as no app.
        try { return process.MainWindowHandle != IntPtr.Zero && !process.ProcessName.StartsWith("Lorvevel", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    public static async Task<string[]> GetHighUsageAppsAsync()
    {
        var apps = Process.GetProcesses().Where(IsApp).ToArray();
        var before = apps.Select(ProcessorTime).ToArray();
        var clock = Stopwatch.StartNew();
        await Task.Delay(TimeSpan.FromSeconds(1));
        // A quarter of the measured wall time is the threshold. With 1.02 s elapsed, an app needs
        // more than 255 ms of CPU in that time. TotalProcessorTime adds up all threads, so busy
        // cores together count.
        var busyAbove = clock.Elapsed / 4;
        // An app unreadable at the start is skipped. One unreadable at the end gives null, and the
        // comparison with null is false. Processes with the same name appear once, sorted.
        return apps.Where((process, index) => before[index] is { } start && ProcessorTime(process) - start > busyAbove)
            .Select(process => process.ProcessName).Distinct().Order().ToArray();
    }
    private static TimeSpan? ProcessorTime(Process process)
    {
        try
        {
            process.Refresh();
            return process.TotalProcessorTime;
        }
        catch
        {
            return null;
        }
    }
}
