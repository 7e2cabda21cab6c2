/*
 * Lets the user pick, type in or create the Python interpreter for the open workspace folder, and
 * shows the current one in a status-bar item. SelectAsync lists the folder's virtual environments
 * and installed interpreters, then a manual-path entry and a default entry, and maps the picked
 * index back to a path or null. CreateEnvironmentAsync runs venv from a base interpreter, installs
 * packages into it and passes on the new interpreter's path. Both routes end in UseAsync, which
 * records the path in the shared PythonEnvironments, refreshes the status item and restarts the
 * language servers.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

// Picking the interpreter a project runs under. Choosing another one restarts the
// language servers so they pick it up.
internal sealed class InterpreterCommands
	{
	private IPluginContext	m_svc;
	private PythonEnvironments m_envs;

	const string StatusId = "python.interpreter";
	const string EnvironmentFolder = ".venv";

	public InterpreterCommands( IPluginContext context, PythonEnvironments environments )
		{
		m_svc = context;
		m_envs = environments;
		}

	public void UpdateStatus()
		{
		string? root = m_svc.Workspace.RootPath;
		// The folder counts as Python when it loads as a Python project, holds a virtual
		// environment or has a top-level .py file; otherwise null text is passed instead of the
		// description.
		bool python = root is not null &&
			( new PythonProjectSystem().CanLoad( root ) ||
			  PythonEnvironments.FindVirtualEnvironments( root ).Count > 0 || SafeHasScripts( root ) );
		m_svc.Shell.SetStatusItem( StatusId,
			python ? m_envs.Describe() : null,
			"Python interpreter: " + m_envs.Current + "\nClick to choose another.",
			"python.selectInterpreter" );
		}

	public async Task SelectAsync()
		{
		string? root = m_svc.Workspace.RootPath;
		List<PythonInterpreter> found =
			PythonEnvironments.FindVirtualEnvironments( root ).Concat( PythonEnvironments.Installed( true ) ).ToList();
		string current = m_envs.Current;
		// The detail is relative to the root when the path starts with it, compared
		// case-insensitively: with root C:\p, C:\p\.venv\Scripts\python.exe shows as
		// .venv\Scripts\python.exe. The current interpreter is tagged "current".
		List<ChoiceItem> items = found.Select( i => new ChoiceItem( i.Label,
				root is not null && i.Path.StartsWith( root, StringComparison.OrdinalIgnoreCase ) ?
					Path.GetRelativePath( root, i.Path ) : i.Path,
				string.Equals( i.Path, current, StringComparison.OrdinalIgnoreCase ) ? "current" : null ) )
			.Append( new ChoiceItem( "Enter interpreter path…" ) )
			.Append( new ChoiceItem( "Use the default",
				"Options › Python, TORDATIA_PYTHON or the PATH: " + m_envs.Configured ) ).ToList();
		int? pick = await m_svc.Shell.ChooseAsync( "Select the Python interpreter for this folder", items );
		// A dismissed chooser returns null and leaves the choice as it was.
		if ( pick is not int selected )
			return;
		string? chosen;
		// With 3 interpreters found, indexes 0–2 are those interpreters, 3 is the manual-path
		// entry and 4 is the default entry, which becomes null.
		if ( selected < found.Count )
			chosen = found[selected].Path;
		else if ( selected == found.Count )
			{
			chosen = (await m_svc.Shell.PromptAsync( "Select Interpreter",
				"Path to python (or a virtual environment folder):", ""))?.Trim().Trim( '"' );
			if ( string.IsNullOrEmpty( chosen ) )
				return;
			// A folder is resolved to its interpreter when it reads as a virtual environment;
			// otherwise it stays a folder and fails the File.Exists check below.
			if ( Directory.Exists( chosen ) )
				{
				PythonInterpreter? env = PythonEnvironments.ReadVirtualEnvironment( chosen, null );
				if ( env is not null )
					chosen = env.Path;
				}
			if ( !File.Exists( chosen ) )
				{
				await m_svc.Shell.ShowMessageAsync( "Select Interpreter",
					"'" + chosen + "' isn't a Python interpreter.", "OK" );
				return;
				}
			}
		else
			chosen = null;					// the default
		await UseAsync( chosen );
		}

	// Create .venv and use it. Its packages come from requirements.txt, else from the
	// project's main dependencies.
	public async Task CreateEnvironmentAsync()
		{
		string? root = m_svc.Workspace.RootPath;
		if ( root is null )
			return;
		string target = Path.Combine( root, EnvironmentFolder );
		if ( Directory.Exists( target ) )
			{
			await m_svc.Shell.ShowMessageAsync( "Create Virtual Environment",
				"'" + EnvironmentFolder + "' already exists in this folder. " +
				"Select it with Tools › Python › Select Interpreter.", "OK" );
			return;
			}
		IOutputPane output = m_svc.Output.GetPane( "Python" );
		output.Clear();
		output.Activate();
		string? base_py = m_envs.Chosen;		// the chosen interpreter unless it lives in this folder, else the default
		string creator = base_py is not null && !base_py.StartsWith( root, StringComparison.OrdinalIgnoreCase ) ?
			base_py : m_envs.Configured;
		m_svc.Shell.SetStatus( "Creating the virtual environment…" );
		int exit = await ProcessRunner.RunAsync( creator, new[] { "-m", "venv", EnvironmentFolder },
			root, output );
		// Success needs both a zero exit code and a target that reads back as a virtual
		// environment; env then supplies the interpreter used for the installs.
		if ( exit != 0 || PythonEnvironments.ReadVirtualEnvironment( target, root ) is not { } env )
			{
			m_svc.Shell.SetStatus( "Creating the virtual environment failed; see Output › Python" );
			return;
			}
		string requirements = Path.Combine( root, "requirements.txt" );
		// When requirements.txt exists it takes precedence; main-group dependencies are installed
		// only when it is absent, each passed as name plus specifier, such as requests>=2. Pip's
		// exit code is not checked, so the environment is selected even after a failed install.
		List<PythonDependency> deps = PythonProject.Read( root ).Dependencies.Where( d => d.Group == "main" ).ToList();
		if ( File.Exists( requirements ) )
			{
			m_svc.Shell.SetStatus( "Installing requirements.txt…" );
			await ProcessRunner.RunAsync( env.Path, new[] { "-m", "pip", "install", "-r", "requirements.txt" }, root, output );
			}
		else if ( deps.Count > 0 )
			{
			m_svc.Shell.SetStatus( "Installing the project's dependencies…" );
			await ProcessRunner.RunAsync( env.Path,
				( new[] { "-m", "pip", "install" } ).Concat( deps.Select( d => d.Name + d.Specifier ) ),
				root, output );
			}
		// Tells the workspace about the new .venv folder before switching to it.
		m_svc.Workspace.NotifyFilesChanged();
		await UseAsync( env.Path );
		output.WriteLine( $"Created { EnvironmentFolder } ({env.Label}) and selected it for this folder." );
		}

	// Records the choice, updates the status and restarts the language servers.
	async Task UseAsync( string? path )
		{
		m_envs.Choose( path );
		UpdateStatus();
		m_svc.Shell.SetStatus( "Python interpreter: " + m_envs.Describe() );
		// Runs after Choose, so the restarted servers see the new interpreter.
		await m_svc.Commands.ExecuteAsync( "tools.restartLanguageServers" );
		}

	// Whether the folder itself holds a Python script; an unreadable folder holds none.
	static bool SafeHasScripts( string root )
		{
		try
			{
			// Searches only the root folder itself, because EnumerateFiles without a search option
			// does not recurse.
			return Directory.EnumerateFiles( root, "*.py" ).Any();
			}
		catch ( IOException )
			{
			return false;
			}
		catch ( UnauthorizedAccessException )
			{
			return false;
			}
		}
	}
