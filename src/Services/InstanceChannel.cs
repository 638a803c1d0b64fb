using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ShortcutFile.Services;

/// <summary>
/// Talks across processes. A second launch hands its paths to the one already
/// running, so the hotkey only ever acts on that instance's selection.
/// It is strictly local.
/// </summary>
internal sealed class InstanceChannel : IDisposable {
	readonly CancellationTokenSource cancellation = new();

	// Per-user. Pipes live in a shared namespace, so a fixed name could be claimed first by anyone.
	static readonly string PipeName = $"ShortcutFile.{Environment.UserName}";

	/// <summary>
	/// Fires for every batch of paths another launch delivers while this one is running.
	/// </summary>
	public event Action<IReadOnlyList<string>>? Received;

	/// <summary>Fires when another launch asks this one to shut down.</summary>
	public event Action? QuitRequested;

	const string QuitCommand = "!quit";

	public void StartListening() {
		// Captured on the calling thread so events can be posted back to it; when it is null,
		// nothing is ever raised.
		var context = SynchronizationContext.Current;
		Task.Run(() => ListenAsync(context, cancellation.Token));
	}

	async Task ListenAsync(SynchronizationContext? context, CancellationToken token) {
		while (!token.IsCancellationRequested) {
			try {
				// A fresh server per connection: each client sends its lines and closes, so the
				// pipe is recreated for the next launch.
				using var server = new NamedPipeServerStream(PipeName,
					PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
					0, 0, Security());
				await server.WaitForConnectionAsync(token);

				using var reader = new StreamReader(server, Encoding.UTF8);
				var paths = new List<string>();
				string? line;
				// Reads until the sender closes its end; blank lines are dropped, so an empty send
				// yields an empty list.
				while ((line = await reader.ReadLineAsync(token)) is not null) {
					if (line.Length > 0) {
						paths.Add(line);
					}
				}

				// The quit marker wins over any paths sent alongside it, and the loop keeps
				// listening until disposal cancels the token.
				if (paths.Contains(QuitCommand)) {
					context?.Post(_ => QuitRequested?.Invoke(), null);
					continue;
				}
				// Delivered on the captured context, so handlers run on the thread that started
				// listening rather than on the pool.
				context?.Post(_ => Received?.Invoke(paths), null);
			} catch (OperationCanceledException) {
				break;
			} catch (IOException) {
				// A client that connected and went away - keep listening.
			}
		}
	}

	// Only this account may connect. Without this anybody sharing the machine
	// could feed paths in.
	static PipeSecurity Security() {
		var rule = new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
			PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
		var acl = new PipeSecurity();
		acl.AddAccessRule(rule);
		return acl;
	}

	/// <summary>
	/// Tries to deliver the paths to a running instance.
	/// Returns false when nothing is listening, so the caller runs by itself.
	/// </summary>
	public static bool Send(IEnumerable<string> paths) => SendLines(paths, 2_000);

	// Failures stay bounded waits: a stuck or dead listener must not hang the caller.
	// Returns false only when nothing answered.
	static bool SendLines(IEnumerable<string> lines, int connectTimeoutMilliseconds) {
		try {
			using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
			// Throws TimeoutException when no instance is listening within the wait, which becomes
			// the false result.
			client.Connect(connectTimeoutMilliseconds);
			// No byte-order mark: a leading EF BB BF would corrupt the first path received.
			using var writer = new StreamWriter(client, new UTF8Encoding(false));
			foreach (var line in lines) {
				writer.WriteLine(line);
			}
			// The writer is disposed before the client, so its buffered lines are flushed before
			// the pipe closes.
			return true;
		} catch (Exception ex) when (ex is TimeoutException or IOException) {
			return false;
		}
	}

	/// <summary>Shuts down a running instance, if any.</summary>
	public static void Quit() {
		var others = Others();
		if (!others.Any()) {
			return;
		}
		// Polls every 100 ms for up to 5 seconds, about 50 checks, before forcing the remaining
		// processes down.
		SendLines(new[] { QuitCommand }, 1_000);
		var deadline = DateTime.UtcNow.AddSeconds(5);
		while (DateTime.UtcNow < deadline && Others().Any()) {
			Thread.Sleep(100);
		}
		// A hung instance never reads the pipe.
		foreach (var process in Others()) {
			try {
				process.Kill();
				process.WaitForExit(2_000);
			} catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) {
				// Exited on its own between the check and the kill.
			}
		}
	}

	/// <summary>
	/// Matches by process name, so any process named ShortcutFile other than this one counts.
	/// </summary>
	static List<Process> Others() =>
		Process.GetProcessesByName("ShortcutFile").Where(p => p.Id != Environment.ProcessId).ToList();

	/// <summary>
	/// Only stops the listen loop; a pending wait for a connection ends with
	/// OperationCanceledException.
	/// </summary>
	public void Dispose() => cancellation.Cancel();
}
