/*
 * Creates a shortcut file by making the shell's link COM object, setting its target through
 * IShellLinkW, and saving it to the link path through the IPersistFile interface of the same
 * object. The object is released in a finally block, so it is freed even when SetPath or Save
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ShortcutFile.Services;

/// <summary>
/// Writes a .lnk file through the shell's own link object.
/// </summary>
internal static class ShellLink {
	/// <summary>
	/// Creating this ComImport class creates the COM object registered under this CLSID.
	/// </summary>
	[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
	class CShellLink {
	}

	// The methods before SetPath are declared only to keep the vtable order.
	[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellLinkW {
		void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
		void GetIDList(out IntPtr ppidl);
		void SetIDList(IntPtr pidl);
		void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
		void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
		void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
		void GetHotkey(out short pwHotkey);
		void SetHotkey(short wHotkey);
		void GetShowCmd(out int piShowCmd);
		void SetShowCmd(int iShowCmd);
		void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
		void Resolve(IntPtr hwnd, uint fFlags);
		/// <summary>
		/// SetPath is the only method called, and it must stay in this slot for the call to reach
		/// the right native entry.
		/// </summary>
		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
	}

	/// <summary>
	/// link is the .lnk path written, and target is the file or folder it points to.
	/// </summary>
	public static void Create(string link, string target) {
		// The cast queries the object for IShellLinkW and throws InvalidCastException if the
		// object does not support it.
		var shellLink = (IShellLinkW)new CShellLink();
		try {
			// fRemember false saves a copy without making link the object's current file.
			shellLink.SetPath(target);
			((IPersistFile)shellLink).Save(link, false);
		} finally {
			// This drops the runtime wrapper's reference count to zero, so the COM object is
			// released now and not later by a finalizer.
			Marshal.FinalReleaseComObject(shellLink);
		}
	}
}
