using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// Lists, runs and debugs a project's tests through CTest, in the current
/// configuration. <c>ctest --show-only=json-v1</c> supplies each test's
/// command, working directory and declaration site; a run writes a JUnit
/// report that is read back into results.
/// </summary>
internal sealed partial class CTestProvider(CMake cmake, CppDebugger debugger) : ITestProvider
{
	private readonly CMake _cmake = cmake;
	private readonly CppDebugger _debugger = debugger;

	public string Id => "ctest";

	public string DisplayName => "CTest";

	public async Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output,
		CancellationToken cancellationToken)
	{
		if (!CMake.IsProject(workspaceRoot))
			return Array.Empty<TestCase>();
		string root = Normalize(workspaceRoot);
		string configuration = _cmake.CurrentConfiguration(root);
		// Building first means the test programs exist before CTest lists them. A failed build
		// gives no tests at all, not a stale list.
		if (await _cmake.BuildAsync(root, configuration, null, output, cancellationToken) != 0)
		{
			output.WriteLine("The build failed, so its tests can't be listed; see the errors above.");
			return Array.Empty<TestCase>();
		}
		List<CTestEntry> entries = await ListAsync(root, configuration, output, cancellationToken);
		CMakeCodeModel model = CMake.CodeModel(root, configuration);
		var tests = new List<TestCase>();
		tests.AddRange(entries.Select(e => ToTestCase(e, model)));
		return tests;
	}

	public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink,
		IOutputPane output, CancellationToken cancellationToken)
	{
		string root = Normalize(workspaceRoot);
		string configuration = _cmake.CurrentConfiguration(root);
		if (await _cmake.BuildAsync(root, configuration, null, output, cancellationToken) != 0)
			return;
		string ctest = _cmake.FindCTest();
		if (ctest is null)
			return;
		// A fresh GUID in the report name keeps concurrent runs from reading or deleting each
		// other's report. The finally block removes it whichever way the run ends.
		string report = Path.Combine(Path.GetTempPath(), "tordatia-ctest-" + Guid.NewGuid().ToString("N") + ".xml");
		try
		{
			var arguments = new List<string> { "--test-dir", CMake.BuildDirectory(root, configuration), "--output-junit", report };
			// "-C" is passed only for configurations in CMake.BuildTypes.
			if (CMake.BuildTypes.Contains(configuration))
				arguments.AddRange(new[] { "-C", configuration });
			// The anchored, escaped alternation selects exactly these names. For example,
			// "Suite.Case" becomes "^(Suite\.Case)$", so "Suite.CaseTwo" is not run too.
			arguments.AddRange(new[] { "-R", NamesPattern(tests.Select(t => t.Id)) });
			// Every test is marked started before ctest runs. A test missing from the report, or a
			// run with no report, gets no Finished call.
			foreach (TestCase test in tests)
				sink.Started(test.Id);
			await ProcessRunner.RunAsync(ctest, arguments, root, await _cmake.EnvironmentAsync(), output, cancellationToken);
			// The report can be absent, for example when ctest fails before writing it; then no
			// results are reported.
			if (File.Exists(report))
				foreach (TestResult result in ReadReport(File.ReadAllText(report)))
					sink.Finished(result);
		}
		finally
		{
			if (File.Exists(report))
				File.Delete(report);
		}
	}

	public async Task<DebugLaunch?> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context,
		IOutputPane output, CancellationToken cancellationToken)
	{
		string root = Normalize(workspaceRoot);
		string configuration = _cmake.CurrentConfiguration(root);
		if (await _cmake.BuildAsync(root, configuration, null, output, cancellationToken) != 0)
			return null;
		// Never guess the program; ctest knows the command a project gave it.
		List<CTestEntry> entries = await ListAsync(root, configuration, output, cancellationToken);
		// Test ids are CTest names, so the match is exact and case-sensitive.
		CTestEntry? entry = entries.FirstOrDefault(e => e.Name == test.Id);
		if (entry?.Command is not { Count: > 0 } command)
		{
			output.WriteLine("CTest no longer lists '" + test.Id + "'.");
			return null;
		}
		string program = command[0];
		// The command's own arguments carry any framework filter, so they are
		// passed on unchanged.
		return await _debugger.PrepareProgramAsync(program, command.Skip(1).ToList(),
			entry.WorkingDirectory ?? Path.GetDirectoryName(program), context.Run.Environment,
			test.Name, output);
	}

	/// <summary>
	/// The build's CTest entries from the JSON v1 listing, which holds each
	/// test's command, working directory and declaration site. Nothing
	/// configured is an empty list; so is a CTest that can't be found,
	/// started, or that fails to answer.
	/// </summary>
	private async Task<List<CTestEntry>> ListAsync(string root, string configuration, IOutputPane output,
		CancellationToken cancellationToken)
	{
		string build = CMake.BuildDirectory(root, configuration);
		// Without CTestTestfile.cmake the build directory has no tests configured, so ctest isn't
		// started.
		if (!File.Exists(Path.Combine(build, "CTestTestfile.cmake")) || _cmake.FindCTest() is not { } ctest)
			return new List<CTestEntry>();
		var startInfo = new ProcessStartInfo(ctest)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = root,
			StandardOutputEncoding = System.Text.Encoding.UTF8
		};
		foreach (string argument in new[] { "--test-dir", build, "--show-only=json-v1" })
			startInfo.ArgumentList.Add(argument);
		if (CMake.BuildTypes.Contains(configuration))
		{
			startInfo.ArgumentList.Add("-C");
			startInfo.ArgumentList.Add(configuration);
		}
		foreach ((string name, string value) in await _cmake.EnvironmentAsync() ?? new Dictionary<string, string>())
			startInfo.Environment[name] = value;
		try
		{
			using Process process = Process.Start(startInfo)!;
			// Both streams are drained concurrently before waiting, so neither redirected pipe can
			// fill up and stall ctest.
			Task<string> json = process.StandardOutput.ReadToEndAsync(cancellationToken);
			Task<string> errors = process.StandardError.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			if (process.ExitCode != 0)
			{
				output.WriteLine("ctest couldn't list the tests: " + (await errors).Trim());
				return new List<CTestEntry>();
			}
			return ParseListing(await json);
		}
		catch (System.ComponentModel.Win32Exception exception)
		{
			output.WriteLine("Couldn't start ctest: " + exception.Message);
			return new List<CTestEntry>();
		}
	}

	/// <summary>Parses CTest's JSON v1 listing.</summary>
	internal static List<CTestEntry> ParseListing(string json)
	{
		using JsonDocument document = JsonDocument.Parse(json);
		JsonElement root = document.RootElement;
		// If there's no graph, the default element's kind is Undefined, which later disables the
		// backtrace lookup.
		JsonElement graph = root.TryGetProperty("backtraceGraph", out JsonElement backtraceGraph) ? backtraceGraph : default;
		var entries = new List<CTestEntry>();
		foreach (JsonElement test in root.GetProperty("tests").EnumerateArray())
		{
			// Only string-valued properties are kept. A test with two properties of the same name
			// makes ToDictionary throw.
			Dictionary<string, string> properties = test.TryGetProperty("properties", out JsonElement array)
				&& array.ValueKind == JsonValueKind.Array
				? array.EnumerateArray()
					.Where(p => p.GetProperty("value").ValueKind == JsonValueKind.String)
					.ToDictionary(p => p.GetProperty("name").GetString()!, p => p.GetProperty("value").GetString()!)
				: new Dictionary<string, string>();
			// A DEF_SOURCE_LINE property names the declaring file and line and
			// wins over CTest's backtrace.
			string? file = null;
			int line = 0;
			if (properties.TryGetValue("DEF_SOURCE_LINE", out string? defSourceLine))
			{
				int colon = defSourceLine.LastIndexOf(':');
				if (colon > 0 && int.TryParse(defSourceLine.AsSpan(colon + 1), out int defLine))
				{
					file = Path.GetFullPath(defSourceLine[..colon]);
					line = defLine;
				}
			}
			if (file is null
				&& test.TryGetProperty("backtrace", out JsonElement node)
				&& node.ValueKind == JsonValueKind.Number
				&& graph.ValueKind == JsonValueKind.Object)
			{
				// "backtrace" indexes graph.nodes. A frame without "line" leaves the location
				// unset.
				JsonElement frame = graph.GetProperty("nodes")[node.GetInt32()];
				if (frame.TryGetProperty("line", out JsonElement declaredLine))
				{
					int fileIndex = frame.GetProperty("file").GetInt32();
					file = Path.GetFullPath(graph.GetProperty("files")[fileIndex].GetString()!);
					line = declaredLine.GetInt32();
				}
			}
			// A test without a command gets an empty list; it then has no program, target or debug
			// launch.
			List<string> command = test.TryGetProperty("command", out JsonElement arguments)
				? arguments.EnumerateArray().Select(a => a.GetString()!).ToList()
				: new List<string>();
			// The program is made absolute.
			if (command.Count > 0)
				command[0] = Path.GetFullPath(command[0]);
			entries.Add(new CTestEntry(test.GetProperty("name").GetString()!,
				command,
				properties.TryGetValue("WORKING_DIRECTORY", out string? workingDirectory) ? Path.GetFullPath(workingDirectory) : null,
				file,
				line));
		}
		return entries;
	}

	/// <summary>An entry as a test case: the id is the CTest name, grouped under the project and its target.</summary>
	internal static TestCase ToTestCase(CTestEntry entry, CMakeCodeModel model)
	{
		string? program = entry.Command.FirstOrDefault();
		// Artifacts are compared case-insensitively against the absolute program path from
		// ParseListing.
		CMakeTarget? target = model is not null
			? model.Targets.FirstOrDefault(t => program is not null && t.Artifacts.Contains(program, StringComparer.OrdinalIgnoreCase))
			: null;
		// For example, a GoogleTest "Math.Adds" in target unit_tests gives path ["Proj",
		// "unit_tests", "Math"] and display "Adds". Without a code model the root group is
		// "Tests".
		var path = new List<string> { model?.ProjectName ?? "Tests" };
		if (program is not null)
			path.Add(target?.Name ?? Path.GetFileNameWithoutExtension(program));
		string display = entry.Name;
		// GoogleTest ids are "Suite.Case" with an optional "/param" tail;
		// other frameworks' names stay unsplit.
		bool googleTest = entry.Command.Any(a => a.StartsWith("--gtest_filter=", StringComparison.Ordinal));
		if (googleTest)
		{
			// Only a dot after the first character splits. "Math.Adds/0" groups under "Math" and
			// shows "Adds/0".
			int dot = entry.Name.IndexOf('.');
			if (dot > 0)
			{
				path.Add(entry.Name[..dot]);
				display = entry.Name[(dot + 1)..];
			}
		}
		// Without a location, for a GoogleTest case at line 0, or for a case
		// registered in CMakeLists.txt, the target's sources are searched for
		// the declaring macro.
		(string? file, int line) = (entry.File, entry.Line);
		if (file is null || (googleTest && line == 0))
		{
			if (target?.Sources is { } sources)
				if (FindInSources(sources, googleTest ? GoogleTest(entry.Name) : Catch(entry.Name)) is (var declared, var declaredLine))
					(file, line) = (declared, declaredLine);
		}
		else if (Path.GetFileName(file).Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase)
			&& target?.Sources is { } anySources
			&& FindInSources(anySources, Catch(entry.Name)) is (var catchFile, var catchLine))
		{
			(file, line) = (catchFile, catchLine);
		}
		return new TestCase(entry.Name, display, path) { File = file, Line = line };
	}

	/// <summary>The TEST, TEST_F or TEST_P macro declaring <c>Suite.Case</c>.</summary>
	private static Regex GoogleTest(string name)
	{
		int dot = name.IndexOf('.');
		// The instance prefix and the parameter suffix are dropped: "Inst/Suite.Case/0" searches
		// for TEST_P(Suite, Case). A name without a dot is used as both suite and case.
		string suite = dot > 0 ? name[..dot].Split('/')[^1] : name;
		string test = dot > 0 ? name[(dot + 1)..].Split('/')[0] : name;
		return new Regex("\\bTEST(?:_F|_P)?\\s*\\(\\s*" + Regex.Escape(suite) + @"\s*,\s*" + Regex.Escape(test) + @"\s*\)");
	}

	/// <summary>
	/// The macro declaring a Catch2 case: SCENARIO for a BDD scenario
	/// (<c>Scenario: Name</c>), otherwise TEST_CASE or TEST_CASE_METHOD.
	/// </summary>
	private static Regex Catch(string name)
	{
		// "Scenario: Adds" is searched as SCENARIO("Adds"); any other name is taken as the literal
		// TEST_CASE string, optionally after a TEST_CASE_METHOD fixture argument.
		string? scenario = name.StartsWith("Scenario: ", StringComparison.Ordinal) ? name["Scenario: ".Length..] : null;
		return scenario is null
			? new Regex(@"\bTEST_CASE(?:_METHOD\s*\(\s*[^,]+,)?\s*\(?\s*""" + Regex.Escape(name) + '"')
			: new Regex(@"\bSCENARIO\s*\(\s*""" + Regex.Escape(scenario) + '"');
	}

	/// <summary>The first match, as its file and its one-based line.</summary>
	private static (string File, int Line)? FindInSources(IEnumerable<string> sources, Regex declaration)
	{
		foreach (string source in sources)
		{
			string[] lines;
			try
			{
				// Sources that can't be read are skipped rather than failing discovery.
				lines = File.ReadAllLines(source);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				continue;
			}
			for (int i = 0; i < lines.Length; i++)
				if (declaration.IsMatch(lines[i]))
					return (source, i + 1);
		}
		return null;
	}
	/// <summary>An anchored alternation of literal names (ids contain regex characters).</summary>
	internal static string NamesPattern(IEnumerable<string> names)
	{
		// Each regex metacharacter is backslash-escaped: "a.b(1)" becomes "a\.b\(1\)".
		return "^(" + string.Join("|", names.Select(n => SpecialCharacter().Replace(n, "\\$0"))) + ")$";
	}

	/// <summary>Reads ctest's JUnit report into results; each keeps its captured output for display.</summary>
	internal static IEnumerable<TestResult> ReadReport(string xml)
	{
		foreach (XElement test in XDocument.Parse(xml).Descendants("testcase"))
		{
			string name = (string?)test.Attribute("name") ?? "";
			string status = (string?)test.Attribute("status") ?? "";
			string captured = test.Element("system-out")?.Value ?? "";
			// Known status attributes decide the outcome. Otherwise a failure child means failed,
			// a skipped child means skipped, and anything else passed.
			TestOutcome outcome = status switch
			{
				"run" => TestOutcome.Passed,
				"fail" => TestOutcome.Failed,
				"notrun" or "disabled" => TestOutcome.Skipped,
				_ => test.Element("failure") is not null ? TestOutcome.Failed : test.Element("skipped") is not null ? TestOutcome.Skipped : TestOutcome.Passed,
			};
			var result = new TestResult(name, outcome)
			{
				Duration = TimeSpan.FromSeconds(double.TryParse((string?)test.Attribute("time"), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? seconds : 0),
				Output = captured.Length > 0 ? captured : null,
			};
			if (outcome == TestOutcome.Failed)
			{
				// A message found in the captured output wins over the failure element's message
				// attribute; "Failed" is the last resort.
				var (message, file, line) = Failure(captured);
				result = result with
				{
					Message = message ?? test.Element("failure")?.Attribute("message")?.Value ?? "Failed",
					File = file,
					Line = line,
				};
			}
			yield return result;
		}
	}

	/// <summary>
	/// The failure message, full file path and one-based line from the first
	/// line of a test's output that names a location: "file:line: error:",
	/// "file(line): error:", GoogleTest's "file:line: Failure" or Catch2's
	/// "file:line: FAILED:". The body holds up to 12 lines.
	/// </summary>
	private static (string? Message, string? File, int Line) Failure(string output)
	{
		// Line endings are unified so CRLF output doesn't leave '\r' in paths or messages.
		string[] lines = output.ReplaceLineEndings("\n").Split('\n');
		for (int i = 0; i < lines.Length; i++)
		{
			Match match = FailureLine().Match(lines[i]);
			if (!match.Success) continue;
			var body = new List<string>();
			string message = match.Groups["message"].Value.Trim();
			if (message.Length > 0) body.Add(message);
			// The body stops at 12 lines, a blank line, or a "====" separator.
			for (int j = i + 1; j < lines.Length && body.Count < 12; j++)
			{
				if (lines[j].Trim().Length == 0 || lines[j].StartsWith("====", StringComparison.Ordinal)) break;
				// Only the first body line is fully trimmed; later lines keep their indentation.
				body.Add(body.Count == 0 ? lines[j].Trim() : lines[j].TrimEnd());
			}
			string? source;
			// A path the platform rejects loses only the file; the message and line are still
			// returned.
			try { source = Path.GetFullPath(match.Groups["file"].Value); }
			catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { source = null; }
			return (body.Count > 0 ? string.Join("\n", body) : null, source, int.Parse(match.Groups["line"].Value));
		}
		return (null, null, 0);
	}

	/// <summary>The full path without a trailing separator.</summary>
	private static string Normalize(string folder) =>
		Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	/// <summary>A failure's location line — "file:line: error:" or a framework's own failure.</summary>
	[GeneratedRegex(@"^(?<file>(?:[A-Za-z]:)?[^:()]+?)(?:\((?<line>\d+)\)|:(?<line>\d+)):\s*(?:error:|Failure|FAILED:)\s*(?<message>.*)$")]
	private static partial Regex FailureLine();

	/// <summary>A character that has a meaning in a regular expression.</summary>
	[GeneratedRegex(@"[\\^$.|?*+()\[\]{}]")]
	private static partial Regex SpecialCharacter();
}
