using System.Diagnostics;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// MSVC's build environment (vcvarsall.bat) for the C++ plugin: cl.exe's
/// PATH entries, INCLUDE and LIB, so CMake configures with the toolset even
/// when not started from the Developer Command Prompt. Windows only; elsewhere,
/// inside a developer prompt, and anywhere Visual Studio or its C++ toolset
/// isn't installed, there's nothing to set.
/// </summary>
internal sealed class DeveloperEnvironment
{
	/// <summary>
	/// The first call starts the computation; later calls share the same task and its result.
	/// </summary>
	private Task<IReadOnlyDictionary<string, string>?>? _environment;

	/// <summary>
	/// The variables the build needs overridden; null off Windows, inside a
	/// developer prompt already, without Visual Studio's C++ toolset, or when
	/// vcvarsall can't be run.
	/// </summary>
	public Task<IReadOnlyDictionary<string, string>?> GetAsync() =>
		_environment ?? (_environment = Task.Run(Compute));

	private static IReadOnlyDictionary<string, string>? Compute()
	{
		// VCToolsInstallDir being set is taken to mean a developer prompt already supplies the
		// toolset.
		if (!OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("VCToolsInstallDir") is { Length: > 0 })
			return null;
		if (VisualStudio.Find("Microsoft.VisualStudio.Component.VC.Tools.x86.x64") is not { } root ||
			VisualStudio.Tool(root, "VC", "Auxiliary", "Build", "vcvarsall.bat") is not { } vcvarsall)
			return null;
		try
		{
			// With /s, cmd strips the outer quotes and runs the rest as written,
			// so the quoted vcvarsall path survives.
			var startInfo = new ProcessStartInfo("cmd.exe",
				$"/d /s /c \"\"{vcvarsall}\" {VisualStudio.HostArchitecture} >nul 2>&1 && set\"")
			{
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			using Process process = Process.Start(startInfo)!;
			// Reading before waiting keeps the output pipe from backing up.
			string set = process.StandardOutput.ReadToEnd();
			// vcvarsall's own output is discarded, so stdout holds only the "set" dump, one
			// NAME=value per line.
			process.WaitForExit(60_000);
			return process.ExitCode == 0 ? Changes(set, Environment.GetEnvironmentVariable) : null;
		}
		catch (System.ComponentModel.Win32Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// The variables a <c>set</c> dump adds or changes relative to
	/// <paramref name="current"/> — overriding unchanged ones would only
	/// invalidate CMake's cached environment. Names compare case-insensitively,
	/// as on Windows.
	/// </summary>
	internal static Dictionary<string, string> Changes(string setOutput, Func<string, string?> current)
	{
		var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (string line in setOutput.Split('\n'))
		{
			int separator = line.IndexOf('=');
			// Lines without '=' or starting with it have no usable name and are skipped.
			if (separator <= 0)
				continue;
			// Only the first '=' separates: "A=b=c" gives name A and value "b=c". The '\r' of CRLF
			// output is removed.
			string name = line[..separator], value = line[(separator + 1)..].TrimEnd('\r');
			// Only new or changed values are kept. An unchanged PATH is left out, but one with
			// toolset entries added is kept whole.
			if (current(name) != value)
				changes[name] = value;
		}
		return changes;
	}
}
