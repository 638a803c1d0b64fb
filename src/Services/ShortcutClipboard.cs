using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ShortcutFile.Services;

/// <summary>
/// Puts real shortcuts on the clipboard - actual .lnk files, so that pasting
/// in Explorer creates working shortcuts.
/// The links live in %TEMP% and are removed before the next copy.
/// </summary>
internal static class ShortcutClipboard {
	static readonly string Folder = Path.Combine(Path.GetTempPath(), "ShortcutFile");

	public static void DeleteTempFiles() {
		try {
			if (Directory.Exists(Folder)) {
				Directory.Delete(Folder, true);
			}
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			// Another process may still hold the staged links; stale %TEMP% files are only tidiness.
		}
	}

	/// <summary>Returns how many shortcuts were placed on the clipboard.</summary>
	public static int Copy(IEnumerable<string> targets) {
		// Clears the previous batch first, so the clipboard from the last copy stops pointing at
		// files once this runs.
		DeleteTempFiles();
		Directory.CreateDirectory(Folder);

		var files = new StringCollection();
		// Duplicates differing only in case produce a single link; paths that no longer exist are
		// skipped silently.
		foreach (var target in targets.Distinct(StringComparer.OrdinalIgnoreCase)) {
			if (!File.Exists(target) && !Directory.Exists(target)) {
				continue;
			}

			var link = UniqueLinkPath(target);
			ShellLink.Create(link, target);
			files.Add(link);
		}

		if (files.Count == 0) {
			return 0;
		}

		SetClipboard(files);
		return files.Count;
	}

	static string UniqueLinkPath(string target) {
		var name = Path.GetFileName(target.TrimEnd('\\', '/'));
		// A drive root such as C:\ has no file name, so its path without separators becomes the
		// name, giving "C".
		if (name.Length == 0) {
			name = target.Replace(":", "").Replace("\\", "").Replace("/", "");
		}

		var baseName = name + " - " + Suffix();
		var link = Path.Combine(Folder, baseName + ".lnk");
		var n = 2;
		// Two targets with the same name, such as two folders called Docs, become "Docs -
		// Shortcut.lnk" and "Docs - Shortcut (2).lnk".
		while (File.Exists(link)) {
			link = Path.Combine(Folder, $"{baseName} ({n}).lnk");
			n++;
		}

		return link;
	}

	// The pasted names are seen by the user, so they follow the user's language.
	static string Suffix() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch {
		"de" => "Verknüpfung",
		"fr" => "Raccourci",
		"it" => "Collegamento",
		"es" => "Acceso directo",
		_ => "Shortcut"
	};

	static void SetClipboard(StringCollection files) {
		// Other applications occasionally hold the clipboard; retry a few times before giving up.
		var attempt = 1;
		while (true) {
			try {
				Clipboard.SetFileDropList(files);
				break;
			} catch (ExternalException) when (attempt < 5) {
				Thread.Sleep(50);
				attempt++;
			}
		}
	}
}
