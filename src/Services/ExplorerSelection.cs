using System.Runtime.InteropServices;

namespace ShortcutFile.Services;

/// <summary>
/// Reads the current selection from the foreground Explorer window or the desktop.
///
/// The selection is read through the Shell.Application automation object. Views are matched on
/// the foreground window handle, so a background Explorer never leaks in, and hidden tabs are
/// skipped where their browser window can be queried.
/// </summary>
internal static class ExplorerSelection
{
    private static readonly string[] ExplorerClasses = ["CabinetWClass", "ExploreWClass"];
    private static readonly string[] DesktopClasses = ["Progman", "WorkerW"];

    /// <summary>
    /// QueryService with this service id reaches the top-level browser of a tab; its window is
    /// hidden while the tab is in the background, which is what IsVisibleTab tests.
    /// </summary>
    private static readonly Guid SidTopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IidOleWindow = new("00000114-0000-0000-C000-000000000046");

    public static bool IsExplorerForeground()
    {
        string foregroundClass = NativeMethods.GetWindowClass(NativeMethods.GetForegroundWindow());
        return ExplorerClasses.Contains(foregroundClass)
            || DesktopClasses.Contains(foregroundClass);
    }

    public static List<string> GetSelectedPaths()
    {
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        string foregroundClass = NativeMethods.GetWindowClass(foreground);

        List<string> result = [];

        Type? shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType is null)
        {
            // An empty list, not null, signals that the shell automation object is unavailable.
            return result;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            // The desktop has no entry matching its handle in the Explorer window list, so it is
            // looked up separately.
            dynamic? view = DesktopClasses.Contains(foregroundClass)
                ? FindDesktopView(shell)
                : FindExplorerView(shell, foreground);

            if (view == null)
            {
                return result;
            }

            dynamic items = view.SelectedItems();
            foreach (dynamic item in items)
            {
                string? path = item.Path;
                // Items without a file-system path, or whose path no longer exists, are dropped,
                // so the list may be empty even with a selection.
                if (path is not null && (File.Exists(path) || Directory.Exists(path)))
                {
                    result.Add(path!);
                }
            }
        }
        finally
        {
            // Releases the automation object even when enumeration throws; the dynamic views and
            // items obtained from it are not released here.
            Marshal.FinalReleaseComObject(shell);
        }

        return result;
    }

    /// <summary>
    /// Finds the ShellFolderView of the foreground Explorer window. Each window's handle must
    /// match the foreground window; a visible tab is preferred over the first match.
    /// </summary>
    private static dynamic? FindExplorerView(dynamic shell, IntPtr foreground)
    {
        object? firstMatch = null;
        foreach (dynamic window in shell.Windows())
        {
            try
            {
                // Several tabs of one Explorer window share the same HWND, so a handle match alone
                // cannot tell which tab is shown.
                if ((IntPtr)(int)window.HWND != foreground)
                {
                    continue;
                }

                dynamic? view = window.Document;

                if (IsVisibleTab(window))
                {
                    return view;
                }

                // Kept as a fallback so a match still returns a view when no tab reports itself
                // visible.
                firstMatch ??= view;
            }
            catch (COMException)
            {
                // A single window's automation can fail transiently; skip it.
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // Window type without a Document member.
            }
        }

        return firstMatch;
    }

    /// <summary>
    /// Finds the desktop view through the shell's window collection
    /// (<c>Shell.Windows().FindWindowSW</c> with the desktop window class). No shell window is
    /// created or shown.
    /// </summary>
    private static dynamic? FindDesktopView(dynamic shell)
    {
        try
        {
            object location = 0;
            object locationRoot = Type.Missing;
            int hwnd = 0;

            // The value 8 selects the desktop window class and 1 asks for the dispatch object;
            // only the returned window is used, so hwnd is discarded.
            dynamic? desktop = shell.Windows().FindWindowSW(
                ref location, ref locationRoot, 8, out hwnd, 1);

            return desktop?.Document;
        }
        catch (COMException)
        {
            return null;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return null;
        }
    }

    /// <summary>
    /// A tab is visible when its top-level browser window is visible. Windows that do not expose
    /// the browser service are treated as visible.
    /// </summary>
    private static bool IsVisibleTab(object window)
    {
        // Without the service provider visibility is unknown; returning true lets the first such
        // window win.
        if (window is not IShellServiceProvider provider)
        {
            return true;
        }

        Guid service = SidTopLevelBrowser;
        Guid riid = IidOleWindow;
        if (provider.QueryService(ref service, ref riid, out IntPtr ppv) != 0
            || ppv == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            IOleWindow browser = (IOleWindow)Marshal.GetObjectForIUnknown(ppv);
            browser.GetWindow(out IntPtr browserWindow);
            return NativeMethods.IsWindowVisible(browserWindow);
        }
        finally
        {
            // QueryService hands back an owned reference; it is released here whether or not
            // GetWindow throws.
            Marshal.Release(ppv);
        }
    }

    /// <summary>
    /// Minimal interop for the tab visibility check.
    /// </summary>
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleWindow
    {
        void GetWindow(out IntPtr phwnd);

        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
    }
}
