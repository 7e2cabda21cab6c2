using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TordaTia.Sdk;

/// <summary>
/// One secret's storage, in the platform's own secret store: Windows Credential
/// Manager (advapi32 P/Invoke — Credential Manager's "generic" type holds a
/// blob, so the value is UTF-16 bytes, not a string), macOS Keychain (the
/// Keychain API in <see cref="MacKeychain"/>; builds under App Sandbox use it
/// alone, others also move over entries the <c>security</c> tool saved), Linux
/// Secret Service (the <c>secret-tool</c> CLI — no native library dependency,
/// and the value goes over stdin, never argv). The service in the store is the
/// app's id (e.g. <c>io.ixsavia.studio.github</c>); the caller names the
/// account and supplies the Windows target/label prefixes so each app keeps
/// its own look in the store.
///
/// <para>macOS: secrets are saved with a comment that marks them as ours,
/// and reading one falls back to the <c>security</c> tool's entry,
/// moving it over, so an upgrade doesn't leave anyone logged out.</para>
/// </summary>
public sealed class SecretStore
{
	/// <summary>
	/// The service names the entry on every platform; the Windows prefix and the label only shape
	/// how it looks in that platform's store.
	/// </summary>
	public SecretStore(string service, string windowsTargetPrefix, string label)
	{
		Service = service;
		windowsTargetPrefix_ = windowsTargetPrefix;
		label_ = label;
	}

	/// <summary>
	/// The comment we give the secrets we save — also what marks them as
	/// ours (and not the <c>security</c> tool's) when we read and delete.
	/// </summary>
	internal const string MacComment = "Ixsavia.dev";

	const string MacSecurityTool = "/usr/bin/security";

	/// <summary>
	/// The Windows target is the prefix followed by the account, so prefix "studio/" with account
	/// "github" gives "studio/github".
	/// </summary>
	string Target(string account) => windowsTargetPrefix_ + account;

	/// <summary>
	/// Is there a secret store we can reach on this machine at all? Windows and
	/// macOS always have one; Linux needs the <c>secret-tool</c> CLI on the PATH.
	/// </summary>
	public static bool IsAvailable =>
		OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
		|| (OperatingSystem.IsLinux() && FindOnPath("secret-tool") != null);

	/// <returns>false when the store couldn't be reached or wouldn't take the
	/// secret; the caller decides what to tell the user.</returns>
	public bool Save(string account, string secret)
	{
		// Windows is checked first. The sandbox check must come before the plain macOS branch,
		// which would otherwise also run the security tool.
		if (OperatingSystem.IsWindows())
			return WindowsWrite(Target(account), secret);

		if (OperatingSystem.IsMacOS() && AppSandbox.IsActive)
			return MacKeychain.Save(Service, account, secret);

		if (OperatingSystem.IsMacOS())
			return MacSave(account, secret);

		// The secret goes to secret-tool as stdin input, so it never appears in the process's
		// arguments.
		if (OperatingSystem.IsLinux() && FindOnPath("secret-tool") is { } secretTool)
			return Run(secretTool, ["store", "--label", label_, "service", Service, "account", account], secret).Status == 0;

		// No store can be reached here, so nothing is saved.
		return false;
	}

	/// <returns>The saved secret, or null when there isn't one (or the store
	/// can't be read) — <em>not</em> the same as an empty one (callers that
	/// care ask <see cref="IsAvailable"/> first).</returns>
	public string? Read(string account)
	{
		if (OperatingSystem.IsWindows())
			return WindowsRead(Target(account));

		if (OperatingSystem.IsMacOS() && AppSandbox.IsActive)
			return MacKeychain.Read(Service, account);

		if (OperatingSystem.IsMacOS())
			return MacRead(account);

		// With no secret-tool, or on another platform, the status is -1 and the read returns null.
		var (status, output) = OperatingSystem.IsLinux()
			&& FindOnPath("secret-tool") is { } secretTool
			? Run(secretTool, ["lookup", "service", Service, "account", account], null)
			: (Status: -1, Output: "");

		if (status != 0) return null;
		// The tool's output ends in a newline. Any trailing CR or LF is cut.
		return output.TrimEnd('\r', '\n');
	}

	public void Delete(string account)
	{
		// Results are ignored here, so deleting an account that has no entry is not reported to
		// callers.
		if (OperatingSystem.IsWindows())
			CredDeleteW(Target(account), CredentialType.Generic, flags: 0);
		else if (OperatingSystem.IsMacOS() && AppSandbox.IsActive)
			MacKeychain.Delete(Service, account);
		else if (OperatingSystem.IsMacOS())
		{
			MacKeychain.Delete(Service, account, MacComment);
			// The tool's entry goes too. Otherwise a later MacRead would find none of ours, fall
			// back to that copy and move it back.
			DeleteSavedBySecurityTool(account);
		}
		else if (OperatingSystem.IsLinux() && FindOnPath("secret-tool") is { } secretTool)
			Run(secretTool, ["clear", "service", Service, "account", account], null);
	}

	bool MacSave(string account, string secret)
	{
		if (MacKeychain.Save(Service, account, secret, MacComment))
			return true;

		// Couldn't save ours: the `security` tool's entry for the same account
		// may be in the way, so take it out and try once more.
		DeleteSavedBySecurityTool(account);
		return MacKeychain.Save(Service, account, secret, MacComment);
	}

	string? MacRead(string account)
	{
		var ours = MacKeychain.Read(Service, account, MacComment, out var mineAccessible);
		if (ours != null) return ours;

		// None of ours to read; only then is the `security` tool's entry worth
		// asking for.
		if (!mineAccessible)
			return null;

		// -w makes the tool print the password alone.
		var (status, output) = Run(MacSecurityTool, ["find-generic-password", "-s", Service, "-a", account, "-w"], null);
		if (status != 0)
			return null;

		var secret = output.TrimEnd('\r', '\n');

		// Move it over: take the tool's copy out, then save it as ours. If the
		// tool's copy can't be removed, keep reading it from there for now.
		if (!DeleteSavedBySecurityTool(account))
			return secret; // couldn't remove the other copy; come back for it next time

		// The secret is still returned. With the tool's copy already removed, the next Read finds
		// nothing and returns null.
		if (!MacKeychain.Save(Service, account, secret, MacComment))
			Trace.TraceWarning($"Keychain: couldn't save {Service}/{account} after moving it from the security tool's item (#376); it will be asked for again.");

		return secret;
	}

	bool DeleteSavedBySecurityTool(string account)
	{
		// Without the tool nothing can be removed. False makes callers keep reading the other
		// copy.
		if (!File.Exists(MacSecurityTool))
			return false;

		var (status, _) = Run(MacSecurityTool, ["delete-generic-password", "-s", Service, "-a", account], null);
		return status == 0 || status == 44; // 44 = errSecItemNotFound — already gone is what we want
	}

	/// <summary>
	/// Returns (-1, "") when the process can't start, times out or fails on a pipe, so every caller
	/// treats those as failure.
	/// </summary>
	static (int Status, string Output) Run(string fileName, IReadOnlyList<string> arguments, string? input)
	{
		var info = new ProcessStartInfo(fileName)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = input != null,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		foreach (var a in arguments) info.ArgumentList.Add(a); // no shell, so no escaping

		try
		{
			using var process = Process.Start(info)!;
			if (input != null)
			{
				process.StandardInput.Write(input);
				// Closing stdin marks the end of the input, so the tool stops waiting for more.
				process.StandardInput.Close();
			}
			// Output is read asynchronously before waiting, so a child that fills the pipe can't
			// block its own exit.
			var output = process.StandardOutput.ReadToEndAsync();
			process.StandardError.ReadToEndAsync(); // drain so a full pipe doesn't stall the child
			// The limit is 10 seconds. A killed process reports -1, never a partial output.
			if (!process.WaitForExit(10_000)) { process.Kill(); return (-1, ""); }
			return (process.ExitCode, output.Result);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
		{
			return (-1, "");
		}
	}

	/// <summary>
	/// The first PATH folder holding a file with exactly this name wins. No extensions are tried,
	/// and an unset or empty PATH gives null.
	/// </summary>
	static string? FindOnPath(string name)
		=> (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
			.Select(folder => Path.Combine(folder, name))
			.FirstOrDefault(File.Exists);

	// Credential Manager (advapi32), through P/Invoke. The blob is the
	// secret's UTF-16 bytes.
	static bool WindowsWrite(string target, string secret)
	{
		// Encoding.Unicode is UTF-16LE, so "abc" becomes 6 bytes.
		var blob = Encoding.Unicode.GetBytes(secret);
		var blobPointer = Marshal.AllocHGlobal(blob.Length);
		try
		{
			Marshal.Copy(blob, 0, blobPointer, blob.Length);
			var credential = new Credential
			{
				Type = CredentialType.Generic,
				TargetName = target,
				CredentialBlobSize = (uint)blob.Length,
				CredentialBlob = blobPointer,
				Persist = PersistLocalMachine,
				UserName = Environment.UserName,
			};
			return CredWriteW(ref credential, 0);
		}
		finally
		{
			// The managed copy too, not just the unmanaged buffer.
			Array.Clear(blob);
			// This runs even when CredWriteW throws, so the buffer is never leaked.
			Marshal.FreeHGlobal(blobPointer);
		}
	}

	static string? WindowsRead(string target)
	{
		if (!CredReadW(target, CredentialType.Generic, 0, out var pointer))
			return null;

		try
		{
			var credential = Marshal.PtrToStructure<Credential>(pointer);
			// A zero-size blob reads back as "", keeping an empty saved secret distinct from none.
			if (credential.CredentialBlobSize == 0)
				return "";

			// UTF-16: half the byte count, and no terminator necessarily.
			return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
		}
		finally
		{
			// CredReadW allocated this buffer. The string has already been copied out, because
			// after this the struct's pointers are dead.
			CredFree(pointer);
		}
	}

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredWriteW(ref Credential credential, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredReadW(string target, CredentialType type, uint flags, out nint credential);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool CredDeleteW(string target, CredentialType type, uint flags);

	[DllImport("advapi32.dll")]
	static extern void CredFree(nint buffer);

	/// <summary>
	/// Field order and sizes mirror Win32's CREDENTIALW. Reordering or resizing breaks marshalling.
	/// LastWritten holds the FILETIME as one 64-bit value.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct Credential
	{
		public uint Flags;
		public CredentialType Type;
		public string? TargetName;
		public string? Comment;
		public long LastWritten;
		public uint CredentialBlobSize;
		public nint CredentialBlob;
		public uint Persist;
		public uint AttributeCount;
		public nint Attributes;
		public string? TargetAlias;
		public string? UserName;
	}

	enum CredentialType : uint
	{
		/// <summary>
		/// The Win32 value for a generic credential.
		/// </summary>
		Generic = 1,
	}

	/// <summary>
	/// The Win32 value that keeps the credential on this machine across logons.
	/// </summary>
	const uint PersistLocalMachine = 2;

	readonly string Service;
	readonly string windowsTargetPrefix_;
	readonly string label_;
}
