/*
 * Turns starting at logon on or off through a value, named after the app, under the current user's
 * Run key.
 */
using Microsoft.Win32;

namespace ShortcutFile.Services;

internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value under that name counts as enabled, whatever path it holds.
            return key?.GetValue(AppInfo.Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // The path is quoted so that spaces in it survive; removal passes false so that a missing
        // value does not throw.
        if (enabled)
            key.SetValue(AppInfo.Name, $"\"{AppInfo.ExePath}\"");
        else
            key.DeleteValue(AppInfo.Name, false);
    }
}
