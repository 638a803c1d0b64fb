using System.Runtime.InteropServices;

namespace ShortcutFile;

internal sealed partial class ShutdownWindow
{
    // CLSID_TaskbarList, the shell's coclass behind ITaskbarList.
    [ComImport, Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
    private class CTaskbarList
    {
    }
}
