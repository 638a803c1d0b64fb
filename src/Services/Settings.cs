/*
 * Keeps user choices as indented JSON under the roaming application-data folder. Load returns
 * defaults when the file is missing, unreadable or malformed. Save creates the folder first and
 * quietly keeps values in memory only if writing fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ShortcutFile.Services;

internal sealed class Settings {
	static readonly string FilePath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShortcutFile", "settings.json");

	static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	public string Hotkey { get; set; } = ShortcutFile.Hotkey.Default.ToString();

	public bool ShowNotifications { get; set; } = true;

	public static bool Exists => File.Exists(FilePath);

	public static Settings Load() {
		try {
			if (File.Exists(FilePath)) {
				// A file containing just JSON null deserializes to null, which also yields the
				// defaults.
				return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
			}
		} catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
			// A corrupt or unreadable file falls back to the defaults rather than blocking startup.
		}

		return new Settings();
	}

	public void Save() {
		try {
			var folder = Path.GetDirectoryName(FilePath);
			Directory.CreateDirectory(folder!);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			// Unwritable profile directory; keep the chosen settings for this run only.
		}
	}

	/// <summary>
	/// Unparseable text yields the default hotkey without rewriting the stored value.
	/// </summary>
	public Hotkey GetHotkey() => ShortcutFile.Hotkey.TryParse(Hotkey, out var parsed) ? parsed : ShortcutFile.Hotkey.Default;
}
