/*
 * Reads and writes two per-user settings in the current user's registry hive. One is a DWORD flag
 * under the helper's own key that turns system actions on or off. The other is a string value
 * under the Windows Run key that makes Windows launch this executable at sign-in. Every method
 * swallows exceptions; the loads fall back to false, and only SaveStartAtLogin tells its caller
 * about a failure.
 */
using Microsoft.Win32;
namespace Lorvevel.WindowsHelper;
internal static class HelperSettings
{
    private const string RegistryPath = @"Software\Dalnelio\Lorvevel Helper";
    private const string AllowSystemActionsValue = "AllowSystemActions";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartAtLoginValue = "Lorvevel Helper";
    public static bool LoadAllowSystemActions()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // Only a DWORD counts. A missing key, a missing value or a value stored as a string
            // such as "1" all read as false.
            return key?.GetValue(AllowSystemActionsValue) is int value && value != 0;
        }
        catch
        {
            return false;
        }
    }
    public static void SaveAllowSystemActions(bool enabled)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(AllowSystemActionsValue, enabled ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
    public static bool LoadStartAtLogin()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunPath);
            // Any string value under this name counts as enabled, whatever path it holds.
            return key?.GetValue(StartAtLoginValue) is string;
        }
        catch
        {
            return false;
        }
    }
    public static bool SaveStartAtLogin(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunPath);
            if (enabled)
            {
                // The path is quoted so that spaces in the install folder don't split the command
                // line at sign-in.
                key.SetValue(StartAtLoginValue, $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                // Passing false means removing a value that is already absent does not throw.
                key.DeleteValue(StartAtLoginValue, false);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
