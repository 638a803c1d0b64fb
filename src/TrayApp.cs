/*
 * Runs the tray application. It loads settings, installs the global hotkey, listens for paths from
 * later instances, and turns either the current Explorer selection or the received paths into
 * shortcuts placed on the clipboard. Paths from the command line and from the instance channel are
 * buffered in pending and copied together once no new batch has arrived for 300 ms. All
 * notifications go through one balloon helper gated by the settings flag, and every teardown route
 * converges on Cleanup.
 */
using ShortcutFile.Services;

namespace ShortcutFile;

internal sealed class TrayApp : ApplicationContext
{
    private const int CollectMilliseconds = 300;

    private readonly Settings settings;
    private readonly NotifyIcon tray;
    private readonly KeyboardHook hook;
    private readonly InstanceChannel channel;
    private readonly ShutdownWindow shutdownWindow;
    private readonly System.Windows.Forms.Timer collectTimer;
    private readonly List<string> pending = [];
    private readonly ToolStripMenuItem hotkeyItem = new();
    private readonly ToolStripMenuItem autostartItem = new("Start with Windows") { CheckOnClick = true };
    private readonly ToolStripMenuItem notificationsItem = new("Show notifications") { CheckOnClick = true };

    public TrayApp(IReadOnlyList<string> initialPaths)
    {
        settings = Settings.Load();
        channel = new InstanceChannel();
        collectTimer = new System.Windows.Forms.Timer { Interval = CollectMilliseconds };

        // Temp files left over from an earlier run are removed at start, and removed again in
        // Cleanup.
        ShortcutClipboard.DeleteTempFiles();

        // First run: always start with Windows.
        bool firstRun = !Settings.Exists;
        if (firstRun)
        {
            Autostart.Set(true);
            settings.Save();
        }

        shutdownWindow = new ShutdownWindow(ExitThread);
        hook = new KeyboardHook(settings.GetHotkey());
        hook.Pressed += OnHotkey;

        tray = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = AppInfo.Name,
            ContextMenuStrip = BuildMenu(),
            Visible = true
        };
        tray.DoubleClick += (_, _) => ShowHint();

        collectTimer.Tick += (_, _) => FlushPending();

        channel.Received += OnReceived;
        channel.QuitRequested += ExitThread;
        // Listening starts only after both handlers are attached, so an early message does not
        // find the events without subscribers.
        channel.StartListening();

        // Runs even when something else exits the message loop (e.g. Windows logoff).
        Application.ApplicationExit += (_, _) => Cleanup();

        // Paths from this process's own command line go through the same delayed flush as
        // forwarded ones.
        if (initialPaths.Count > 0)
            Collect(initialPaths);
        else if (firstRun)
            ShowHint();
    }

    private ContextMenuStrip BuildMenu()
    {
        ContextMenuStrip menu = new();
        menu.Items.Add(new ToolStripMenuItem($"{AppInfo.Name} {AppInfo.Version}") { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        hotkeyItem.Click += (_, _) => ChangeHotkey();
        UpdateHotkeyItem();
        menu.Items.Add(hotkeyItem);

        // The initial Checked value is set before the handler is attached, so reading the current
        // state does not write the registry again; the same order is used for notifications.
        autostartItem.Checked = Autostart.IsEnabled;
        autostartItem.CheckedChanged += (_, _) => Autostart.Set(autostartItem.Checked);
        menu.Items.Add(autostartItem);

        notificationsItem.Checked = settings.ShowNotifications;
        notificationsItem.CheckedChanged += (_, _) =>
        {
            settings.ShowNotifications = notificationsItem.Checked;
            settings.Save();
        };
        menu.Items.Add(notificationsItem);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
        return menu;
    }

    private static Icon LoadIcon()
    {
        using Stream? stream = typeof(TrayApp).Assembly.GetManifestResourceStream("AppIcon.ico");
        return new Icon(stream!, SystemInformation.SmallIconSize);
    }

    private void UpdateHotkeyItem() => hotkeyItem.Text = $"Hotkey: {hook.Hotkey}...";

    private void ChangeHotkey()
    {
        using HotkeyDialog dialog = new(hook.Hotkey);
        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        hook.Hotkey = dialog.Result;
        settings.Hotkey = dialog.Result.ToString();
        settings.Save();
        UpdateHotkeyItem();
    }

    private void ShowHint() => Notify(
        $"{AppInfo.Name} is running",
        $"Select files in Explorer and press {hook.Hotkey}, then paste with Ctrl+V in any folder.",
        force: true);

    /// <summary>
    /// The Explorer query is posted rather than run inside the hook event, so it runs later on the
    /// thread that owns the current context. If no SynchronizationContext is current, the press is
    /// dropped.
    /// </summary>
    private void OnHotkey() => SynchronizationContext.Current?.Post(_ => CopySelection(), null);

    private void CopySelection()
    {
        // Any failure while reading the selection is shown even when notifications are off.
        try
        {
            List<string> paths = ExplorerSelection.GetSelectedPaths();
            if (paths.Count == 0)
            {
                Notify("Nothing to copy", "Select a file or folder in Explorer first.");
                return;
            }
            CopyToClipboard(paths);
        }
        catch (Exception ex)
        {
            Notify("Cannot read the Explorer selection", ex.Message, force: true);
        }
    }

    private void OnReceived(IReadOnlyList<string> paths)
    {
        // Empty invocation: the shell launched us with nothing to place.
        if (paths.Count == 0)
        {
            ShowHint();
            return;
        }
        Collect(paths);
    }

    /// <summary>
    /// Stop followed by Start restarts the interval. For example, batches arriving at 0, 100 and
    /// 250 ms produce one flush at about 550 ms.
    /// </summary>
    private void Collect(IReadOnlyList<string> paths)
    {
        pending.AddRange(paths);
        collectTimer.Stop();
        collectTimer.Start();
    }

    private void FlushPending()
    {
        collectTimer.Stop();
        // The snapshot is copied before clearing, so CopyToClipboard works on its own list, and a
        // failed copy drops that batch.
        List<string> paths = [.. pending];
        pending.Clear();
        try
        {
            CopyToClipboard(paths);
        }
        catch (Exception ex)
        {
            Notify("Cannot create the shortcuts", ex.Message, force: true);
        }
    }

    private void CopyToClipboard(IReadOnlyCollection<string> paths)
    {
        int shortcuts = ShortcutClipboard.Copy(paths);
        if (shortcuts == 0)
        {
            Notify("Nothing to copy", "The selected items do not exist as files or folders.");
            return;
        }
        // For example, 1 gives "Shortcut copied" and 3 gives "3 shortcuts copied".
        Notify(shortcuts == 1 ? "Shortcut copied" : $"{shortcuts} shortcuts copied",
            "Paste with Ctrl+V in the target folder.");
    }

    private void Notify(string title, string text, bool force = false)
    {
        // Forced messages, such as hints and errors, appear even when notifications are off; each
        // balloon requests a 3000 ms timeout.
        if (!force && !settings.ShowNotifications)
            return;
        tray.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
    }

    // Single teardown path: menu Exit, quit request, and logoff all end up here.
    private void Cleanup()
    {
        channel.Dispose();
        hook.Dispose();
        // Hiding before disposing takes the icon out of the notification area at once.
        tray.Visible = false;
        tray.Dispose();
        shutdownWindow.Dispose();
        ShortcutClipboard.DeleteTempFiles();
    }
}
