/*
 * Declares the Windows API calls behind a low-level keyboard hook, a live key-state check, and a
 * lookup of the foreground window's class name and visibility. A hook is installed with
 * SetWindowsHookEx using WH_KEYBOARD_LL, a LowLevelKeyboardProc and a module handle from
 * GetModuleHandle. Each callback gets a KBDLLHOOKSTRUCT pointer in lParam and passes the event on
 * through CallNextHookEx. UnhookWindowsHookEx removes the hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ShortcutFile.Services;

/// <summary>
/// The user32 and kernel32 calls behind the keyboard hook and the Explorer selection.
/// </summary>
internal static class NativeMethods {
	public const int WH_KEYBOARD_LL = 13;

	/// <summary>
	/// Unmanaged code holds only a function pointer to this delegate, so the caller must keep the
	/// delegate referenced while the hook is installed, or the garbage collector can free it.
	/// </summary>
	public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

	/// <summary>
	/// Sequential layout matches the native struct, so the struct can be read from lParam with
	/// Marshal.PtrToStructure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct KBDLLHOOKSTRUCT {
		public uint vkCode;
		public uint scanCode;
		public uint flags;
		public uint time;
		/// <summary>
		/// nuint matches ULONG_PTR, which is 4 bytes in a 32-bit process and 8 in a 64-bit one.
		/// </summary>
		public nuint dwExtraInfo;
	}

	/// <summary>
	/// SetLastError lets Marshal.GetLastWin32Error report why a zero handle came back.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
	public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

	[DllImport("user32.dll")]
	public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool UnhookWindowsHookEx(nint hhk);

	[DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
	public static extern nint GetModuleHandle(string? lpModuleName);

	[DllImport("user32.dll")]
	static extern short GetAsyncKeyState(int vKey);

	// The high bit of the state is set while the key is held.
	public static bool IsKeyDown(Keys key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

	[DllImport("user32.dll")]
	public static extern IntPtr GetForegroundWindow();

	[DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
	static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

	// Window class names are at most 256 characters.
	public static string GetWindowClass(IntPtr hwnd) {
		var name = new StringBuilder(256);
		// A return of 0 means the call failed, for example on a stale handle, and gives an empty
		// string.
		return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
	}

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool IsWindowVisible(IntPtr hWnd);
}
