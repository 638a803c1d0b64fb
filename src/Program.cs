/*
 * Either starts the tray app or hands work to an instance that is already running. --quit asks
 * that instance to exit; otherwise the paths given after --copy are forwarded to it, or they
 * become the new instance's first batch.
 */
using ShortcutFile.Services;

namespace ShortcutFile;

internal static class Program
{
    // Windows shell entry: "ShortcutFile.exe --copy "path"".
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--quit"))
        {
            InstanceChannel.Quit();
            return;
        }

        List<string> paths = ParsePaths(args);

        // Second instances forward their work to the one that is already running.
        using Mutex mutex = new(true, @"Local\ShortcutFile.SingleInstance", out bool firstInstance);
        // The mutex stays owned for all of Main, Application.Run included, because the using
        // releases it only when Main returns.
        if (!firstInstance)
        {
            InstanceChannel.Send(paths);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApp(paths));
    }

    /// <summary>
    /// Each "--copy" takes the next argument as a path; a trailing "--copy" and any other argument
    /// are ignored.
    /// </summary>
    private static List<string> ParsePaths(string[] args)
    {
        List<string> paths = [];
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--copy" && i + 1 < args.Length)
                paths.Add(args[++i]);
        }
        return paths;
    }
}
