/*
 * Checks that Hotkey text round-trips and that malformed text is rejected. Also checks that
 * Settings falls back to the default hotkey and that HotkeyDialog records only combinations. Tests
 * run one at a time because they share the settings file, the Run registry value and the
 * clipboard.
 */
using ShortcutFile.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShortcutFile.Tests;

public class HotkeyTests
{
    [Fact]
    public void TextReadsBackWhatItWrites()
    {
        // Spaces, letter case and modifier order are ignored, so this passes only if
        // Hotkey.Default is Ctrl+Alt+C.
        Assert.True(Hotkey.TryParse(" alt + ctrl+c ", out Hotkey parsed));
        Assert.Equal(Hotkey.Default, parsed);

        Hotkey hotkey = new(Keys.Shift | Keys.Control, Keys.F5);
        // Ctrl comes before Shift in the output whatever order the flags were given in.
        Assert.Equal("Ctrl+Shift+F5", hotkey.ToString());
        Assert.True(Hotkey.TryParse(hotkey.ToString(), out Hotkey back));
        Assert.Equal(hotkey, back);
    }

    /// <summary>
    /// Blank text, a key with no modifier, modifiers with no key, two keys and an unknown key name
    /// each break the rule of one key plus at least one modifier.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("C")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+C+D")]
    [InlineData("Ctrl+NoSuchKey")]
    public void TextWithoutOneKeyAndAModifierIsRejected(string text)
    {
        Assert.False(Hotkey.TryParse(text, out _));
    }

    [Fact]
    public void SettingsFallBackToTheDefaultOnAnUnparseableHotkey()
    {
        Assert.Equal(Hotkey.Default, new Settings { Hotkey = "Ctrl+NoSuchKey" }.GetHotkey());
        Assert.Equal(new Hotkey(Keys.Alt, Keys.F5), new Settings { Hotkey = "Alt+F5" }.GetHotkey());
    }

    [Fact]
    public void DialogIgnoresABareKeyAndRecordsACombination()
    {
        using HotkeyDialog dialog = new(Hotkey.Default);
        Button ok = (Button)dialog.AcceptButton;

        // True means the dialog consumed the key. A bare F5 leaves OK disabled and Result
        // unchanged.
        Assert.True(Press(dialog, Keys.F5));
        Assert.False(ok.Enabled);
        Assert.Equal(Hotkey.Default, dialog.Result);

        Assert.True(Press(dialog, Keys.Control | Keys.Shift | Keys.F5));
        Assert.True(ok.Enabled);
        Assert.Equal(new Hotkey(Keys.Control | Keys.Shift, Keys.F5), dialog.Result);
    }

    private static bool Press(HotkeyDialog dialog, Keys keys)
    {
        // ProcessCmdKey is protected and takes Message by ref, so it is invoked by reflection with
        // the arguments held in an array.
        object[] arguments = [default(Message), keys];
        return (bool)typeof(HotkeyDialog)
            .GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(dialog, arguments)!;
    }
}
