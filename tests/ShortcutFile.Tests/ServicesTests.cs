/*
 * Runs against the real user profile. It tests saving and loading settings, falling back to
 * defaults from a corrupt file, writing and removing the autostart Run value, and
 * InstanceChannel.Send with no listener.
 */
using Microsoft.Win32;
using ShortcutFile.Services;

namespace ShortcutFile.Tests;

public class ServicesTests
{
    /// <summary>
    /// The tests write this path directly, so it has to be the file that Settings.Load reads;
    /// TrayTests reuses it.
    /// </summary>
    internal static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShortcutFile", "settings.json");

    [Fact]
    public void SettingsLoadBackWhatWasSaved()
    {
        new Settings { Hotkey = "Alt+F5", ShowNotifications = false }.Save();

        Assert.True(Settings.Exists);
        Settings loaded = Settings.Load();
        Assert.Equal("Alt+F5", loaded.Hotkey);
        Assert.False(loaded.ShowNotifications);
    }

    /// <summary>
    /// The string "null" parses as valid JSON that gives no object, while the other string is a
    /// syntax error, and both must give the defaults.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void CorruptSettingsGiveTheDefaults(string text)
    {
        // On a clean profile the folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, text);

        Settings loaded = Settings.Load();
        Assert.Equal(Hotkey.Default.ToString(), loaded.Hotkey);
        Assert.True(loaded.ShowNotifications);
    }

    [Fact]
    public void AutostartWritesAndRemovesTheRunValue()
    {
        Autostart.Set(true);
        Assert.True(Autostart.IsEnabled);
        // The value is the quoted exe path, so a path containing spaces is read as one command.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Equal($"\"{AppInfo.ExePath}\"", key.GetValue(AppInfo.Name));

        Autostart.Set(false);
        Assert.False(Autostart.IsEnabled);
    }

    [Fact]
    public void SendReportsThatNothingIsListening()
    {
        // With no running instance to receive it, Send returns false, and the path does not need
        // to exist.
        Assert.False(InstanceChannel.Send(["/tmp/file.txt"]));
    }
}
