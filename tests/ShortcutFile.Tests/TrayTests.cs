/*
 * Checks that constructing TrayApp on a first start saves the settings and enables autostart. Also
 * checks how ShortcutClipboard.Copy names, dedupes and skips targets.
 */
using System.Globalization;
using ShortcutFile.Services;

namespace ShortcutFile.Tests;

// These run the program's Windows code through the host stand-ins in stubs/.
public class TrayTests
{
    [Fact]
    public void FirstStartSavesTheSettingsAndTurnsAutostartOn()
    {
        // Removing the settings file and autostart makes the constructor see a first start.
        File.Delete(ServicesTests.SettingsPath);
        Autostart.Set(false);

        TrayApp app = new([]);
        try
        {
            Assert.True(Settings.Exists);
            Assert.True(Autostart.IsEnabled);
        }
        finally
        {
            // Application.Exit runs even when an assertion fails, so the app started by the
            // constructor is shut down.
            Application.Exit();
        }
    }

    [Fact]
    public void CopyPutsOneLinkForEachExistingTargetOnTheClipboard()
    {
        // The expected names use the English " - Shortcut" suffix, so the UI culture is fixed.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        string root = Path.Combine(Path.GetTempPath(), "targets");
        string file = Path.Combine(root, "a.txt");
        // On a case-insensitive file system this is the same file as a.txt, so it adds no link.
        // The five targets give 3 links: twin merges, missing.txt is skipped, and the two Docs
        // folders get "Docs" and "Docs (2)".
        string twin = Path.Combine(root, "A.TXT");
        string docs = Path.Combine(root, "one", "Docs");
        string otherDocs = Path.Combine(root, "two", "Docs");
        Directory.CreateDirectory(docs);
        Directory.CreateDirectory(otherDocs);
        File.WriteAllText(file, "a");
        File.WriteAllText(twin, "A");

        int count = ShortcutClipboard.Copy([file, twin, Path.Combine(root, "missing.txt"), docs, otherDocs]);

        string folder = Path.Combine(Path.GetTempPath(), "ShortcutFile");
        string[] links =
        [
            Path.Combine(folder, "a.txt - Shortcut.lnk"),
            Path.Combine(folder, "Docs - Shortcut.lnk"),
            Path.Combine(folder, "Docs - Shortcut (2).lnk")
        ];
        Assert.Equal(3, count);
        // An exact match means the folder holds no leftover links from earlier runs. The clipboard
        // check below also keeps the input order.
        Assert.Equal(links.OrderBy(path => path, StringComparer.Ordinal), Directory.GetFiles(folder).OrderBy(path => path, StringComparer.Ordinal));
        Assert.Equal(links, Clipboard.GetFileDropList().Cast<string>());
    }
}
