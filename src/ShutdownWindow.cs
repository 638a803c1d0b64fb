/*
 * Hidden top-level window that tells its owner, through the exit callback, when the session ends
 * or the window is asked to close. It is shown at once, one pixel in size, far off-screen and
 * fully transparent. It never takes activation and is removed from the taskbar through
 * ITaskbarList.
 */
using System.Runtime.InteropServices;

namespace ShortcutFile;

// Off-screen WS_EX_NOACTIVATE window that receives the session end messages.
internal sealed partial class ShutdownWindow : Form
{
    private const int WM_CLOSE = 0x0010;
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_ENDSESSION = 0x0016;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// The methods are declared in vtable order, as COM interop requires; reordering them would
    /// call the wrong slots.
    /// </summary>
    [ComImport, Guid("56FDF342-FD6D-11D0-958A-006097C9A090"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
    }

    private readonly Action exit;

    public ShutdownWindow(Action exit)
    {
        this.exit = exit;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(-32000, -32000, 1, 1);
        Opacity = 0;
        Show();
        ITaskbarList list = (ITaskbarList)new CTaskbarList();
        // HrInit has to be called before the other ITaskbarList methods.
        list.HrInit();
        list.DeleteTab(Handle);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE;
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_QUERYENDSESSION:
                // A nonzero result agrees to the session ending.
                m.Result = (nint)1;
                return;
            case WM_ENDSESSION:
                // A zero WParam means the session end was cancelled, so the app keeps running.
                if (m.WParam != IntPtr.Zero) exit();
                m.Result = IntPtr.Zero;
                return;
            case WM_CLOSE:
                // The base close runs first, then exit ends the app.
                base.WndProc(ref m);
                exit();
                return;
        }
        base.WndProc(ref m);
    }
}
