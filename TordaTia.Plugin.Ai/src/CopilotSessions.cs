/*
 * Manages Copilot session data under a home folder. Each session id has a lock file that Open
 * holds exclusively. Delete removes a session's state only while it holds that lock.
 * DeleteLeftovers runs Delete on every session folder found.
 */
using System.Threading.Channels;
using System.Text.Json;
using GitHub.Copilot;
using StreamJsonRpc;
namespace TordaTia.Plugin.Ai;

sealed class CopilotSessions(string home)
{
	string StateFolder => Path.Combine(home, "session-state");
	string OpenFolder => Path.Combine(home, "open-sessions");
	string LockFile(string id) => Path.Combine(OpenFolder, id + ".lock");

	/// <summary>
	/// FileShare.None makes a second Open of the same id throw IOException while the first stream
	/// is held.
	/// </summary>
	public IDisposable Open(string id)
	{
		Directory.CreateDirectory(OpenFolder);
		return new FileStream(LockFile(id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
	}

	public void Delete(string id)
	{
		try
		{
			Directory.CreateDirectory(OpenFolder);
			// If another holder has the session open, Open throws here, and the catch below skips
			// the session without deleting anything.
			using (Open(id))
			{
				if (Directory.Exists(Path.Combine(StateFolder, id))) Directory.Delete(Path.Combine(StateFolder, id), recursive: true);
				var operation = Path.Combine(StateFolder, ".session-operation-locks", id + ".lock");
				if (File.Exists(operation)) File.Delete(operation);
			}
			// The lock file is deleted only after its stream is disposed, because an open handle
			// can block deletion.
			File.Delete(LockFile(id));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
		}
	}

	public void DeleteLeftovers()
	{
		try
		{
			if (!Directory.Exists(StateFolder)) return;
			foreach (var folder in Directory.GetDirectories(StateFolder))
			{
				var id = Path.GetFileName(folder);
				// Names starting with '.' are skipped, such as the ".session-operation-locks"
				// folder.
				if (!id.StartsWith('.')) Delete(id);
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
