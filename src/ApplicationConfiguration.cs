namespace ShortcutFile;

/// <summary>
/// Written by hand for net48; .NET 6 and later generate this class.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
