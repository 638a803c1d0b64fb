/*
 * Supplies the app's name, the path of its running executable and its informational version.
 */
using System.Reflection;

namespace ShortcutFile;

internal static class AppInfo
{
    public const string Name = "ShortcutFile";

    // Single-file safe (AppContext.BaseDirectory moves to a cache folder).
    public static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    /// <summary>
    /// Read once, on first use; it is "?" when the assembly carries no informational version.
    /// </summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?";
}
