/*
 * Holds a global hotkey as modifier flags plus one key, turns it into text such as "Ctrl+Alt+C",
 * and parses that text back.
 */
namespace ShortcutFile;

internal readonly record struct Hotkey(Keys Modifiers, Keys Key)
{
    // Ctrl+Alt+C: with Ctrl and Alt, plain typing is never hijacked.
    public static Hotkey Default { get; } = new(Keys.Control | Keys.Alt, Keys.C);

    /// <summary>
    /// Modifiers are always written in the fixed order Ctrl, Alt, Shift, before the key's enum
    /// name, which is the same form TryParse reads.
    /// </summary>
    public override string ToString()
    {
        List<string> parts = [];
        if (Modifiers.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(Keys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(Keys.Shift)) parts.Add("Shift");
        parts.Add(Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Splits on '+', trims each part, drops empty parts and ignores case. For example, "ctrl +
    /// shift + F5" gives Control|Shift with F5. "Ctrl+A+B" fails because it has two keys, and "A"
    /// fails because it has no modifier; on failure hotkey stays default.
    /// </summary>
    public static bool TryParse(string text, out Hotkey hotkey)
    {
        hotkey = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        Keys modifiers = Keys.None;
        Keys? key = null;
        foreach (string part in text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": modifiers |= Keys.Control; break;
                case "alt": modifiers |= Keys.Alt; break;
                case "shift": modifiers |= Keys.Shift; break;
                default:
                    if (key is not null || !Enum.TryParse(part, true, out Keys parsed)) return false;
                    key = parsed;
                    break;
            }
        }

        if (key is null || modifiers == Keys.None) return false;
        hotkey = new Hotkey(modifiers, key.Value);
        return true;
    }
}
