using Microsoft.Win32;
namespace Lorvevel.WindowsHelper;
internal static class HelperSettings
{
    private const string RegistryPath = @"Software\Dalnelio\Lorvevel Helper";
    private const string AllowSystemActionsValue = "AllowSystemActions";
    public static bool LoadAllowSystemActions()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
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
}
