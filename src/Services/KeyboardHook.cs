/*
 * Installs a system-wide low-level keyboard hook and raises Pressed when the hotkey's key goes
 * down with exactly its modifiers held, no Windows key down, and Explorer in front. That key-down
 * is swallowed, and so are its auto-repeats and its key-up, so the focused window never sees them.
 * Hotkey can be replaced while the hook runs.
 */
using System;
using System.Windows.Forms;

namespace ShortcutFile.Services;

/// <summary>
/// The hotkey itself, independent of how it is chosen.
/// </summary>
internal sealed class KeyboardHook : IDisposable {
	readonly NativeMethods.LowLevelKeyboardProc callback;
	readonly nint hook;

	// Set when the hotkey fires, so its repeats and its key-up are swallowed as well.
	bool swallowingKey;

	public Hotkey Hotkey { get; set; }

	public event Action? Pressed;

	public KeyboardHook(Hotkey hotkey) {
		Hotkey = hotkey;
		// The delegate stays referenced in a field so it is not garbage-collected while native
		// code still calls it.
		callback = OnKey;
		hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, callback,
			NativeMethods.GetModuleHandle(null), 0);
		if (hook == IntPtr.Zero) {
			throw new InvalidOperationException(
				$"Cannot install the keyboard hook (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
		}
	}

	nint OnKey(int nCode, nint wParam, nint lParam) {
		if (nCode >= 0) {
			var info = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
			var message = (int)wParam;
			// Alt combinations arrive as the system variants (0x104/0x105), so both kinds count.
			var down = message is 0x100 or 0x104;
			var up = message is 0x101 or 0x105;

			if (info.vkCode == (uint)Hotkey.Key) {
				if (down && swallowingKey) {
					// A nonzero return stops the key from reaching any other application.
					return 1;
				}

				if (up && swallowingKey) {
					swallowingKey = false;
					return 1;
				}

				if (down && ModifiersMatch() && ExplorerSelection.IsExplorerForeground()) {
					swallowingKey = true;
					Pressed?.Invoke();
					return 1;
				}
			}
		}

		return NativeMethods.CallNextHookEx(hook, nCode, wParam, lParam);
	}

	/// <summary>
	/// Modifiers must match exactly, so Ctrl+Shift+C fires neither on Ctrl+C nor on
	/// Ctrl+Alt+Shift+C.
	/// </summary>
	bool ModifiersMatch() =>
		NativeMethods.IsKeyDown(Keys.ControlKey) == Hotkey.Modifiers.HasFlag(Keys.Control) &&
		NativeMethods.IsKeyDown(Keys.ShiftKey) == Hotkey.Modifiers.HasFlag(Keys.Shift) &&
		NativeMethods.IsKeyDown(Keys.Menu) == Hotkey.Modifiers.HasFlag(Keys.Alt) &&
		!NativeMethods.IsKeyDown(Keys.LWin) && !NativeMethods.IsKeyDown(Keys.RWin);

	public void Dispose() => NativeMethods.UnhookWindowsHookEx(hook);
}
