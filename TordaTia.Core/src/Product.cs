namespace TordaTia.Core;

/// <summary>
/// A plugin-driven product. Every one of them is the same application, assembled from whichever plugins it ships.
/// </summary>
public sealed record Product
{
	/// <summary>The root of the product documentation, online.</summary>
	public const string DocumentationRoot = "https://www.product.example/docs/";

	/// <summary>Where the support web site lives.</summary>
	public const string SupportAddress = "https://www.product.example/support";

	/// <summary>The contact e-mail address.</summary>
	public const string ContactEmail = "info@product.example";

	/// <summary>The support e-mail address.</summary>
	public const string SupportEmail = "support@product.example";

	/// <summary>The environment variable that chooses the data root.</summary>
	public const string DataRootVariable = "TORDATIA_DATA_DIR";

	/// <summary>The integrated development environment.</summary>
	public static Product Studio { get; } = new Product
	{
		Name = "TordaTia Studio",
		Id = "studio",
		FileName = "TordaTiaStudio",
		Tagline = "A cross-platform, plugin-driven IDE",
		DataFolder = "Studio",
		Logo = "avares://TordaTiaStudio/Assets/tordatia-studio.png",
		Icon = "avares://TordaTiaStudio/Assets/tordatia-studio.ico",
	};

	/// <summary>Explores databases, opens queries and owns database projects.</summary>
	public static Product DbExplorer { get; } = new Product
	{
		Name = "Ixsavia Db Explorer",
		Id = "dbexplorer",
		FileName = "IxsaviaDbExplorer",
		Tagline = "Databases, queries and database projects",
		DataFolder = "DbExplorer",
		DocumentationPage = "db-explorer.html",
		Logo = "avares://IxsaviaDbExplorer/Assets/tordatia-dbexplorer.png",
		Icon = "avares://IxsaviaDbExplorer/Assets/tordatia-dbexplorer.ico",
		Debugging = false,
		Testing = false,
		Devices = false,
		Designer = false,
		CodeNavigation = false,
		Preview = false,
		SolutionFiles = false,
		NewProjectOnStartup = false,
		Plugins = false,
		AllowedPlugins = ["tordatia.database"],
		LanguageServers = false,
		Terminal = false,
		Git = false,
		OpenToolWindows = ["databaseExplorer"],
	};

	/// <summary>Explores in-memory caches - keys, values, expiration and commands.</summary>
	public static Product CacheExplorer { get; } = new Product
	{
		Name = "Ixsavia Cache Explorer",
		Id = "cacheexplorer",
		FileName = "IxsaviaCacheExplorer",
		Tagline = "Redis, Valkey and Memcached keys, values and commands",
		DataFolder = "CacheExplorer",
		DocumentationPage = "cache-explorer.html",
		Logo = "avares://IxsaviaCacheExplorer/Assets/tordatia-cacheexplorer.png",
		Icon = "avares://IxsaviaCacheExplorer/Assets/tordatia-cacheexplorer.ico",
		Debugging = false,
		Testing = false,
		Devices = false,
		Designer = false,
		CodeNavigation = false,
		Preview = false,
		SolutionFiles = false,
		NewProjectOnStartup = false,
		Building = false,
		Folders = false,
		PropertiesWindow = false,
		ErrorListWindow = false,
		Terminal = false,
		Git = false,
		LanguageServers = false,
		Completion = false,
		Plugins = false,
		AllowedPlugins = ["tordatia.cache"],
		OpenToolWindows = ["cacheExplorer"],
		DocumentToolWindows = ["cacheKey"],
	};

	/// <summary>The product this process is running as.</summary>
	public static Product Current { get; set; } = Studio;

	/// <summary>The short identifier used in the settings and at the command line.</summary>
	public required string Id { get; init; }

	/// <summary>The product name.</summary>
	public required string Name { get; init; }

	/// <summary>The command that starts this product - the name, lower-cased, with spaces made dashes.</summary>
	public string Command => Name.ToLowerInvariant().Replace(' ', '-');

	/// <summary>One line saying what the product is.</summary>
	public required string Tagline { get; init; }

	/// <summary>The file the built product is named after: no extension and no version.</summary>
	public required string FileName { get; init; }

	/// <summary>The product's logo as an avalonia resource.</summary>
	public required string Logo { get; init; }

	/// <summary>The product's icon as an avalonia resource.</summary>
	public required string Icon { get; init; }

	/// <summary>The folder under the data directory that holds this product's settings.</summary>
	public required string DataFolder { get; init; }

	/// <summary>The product's page in the product documentation.</summary>
	public string DocumentationPage { get; init; } = "";

	/// <summary>The product's page in the product documentation, online.</summary>
	public string DocumentationAddress => $"{DocumentationRoot}{DocumentationPage}";

	/// <summary>True when the product can debug the programs it builds.</summary>
	public bool Debugging { get; init; } = true;

	/// <summary>True when the product can run the tests in a solution.</summary>
	public bool Testing { get; init; } = true;

	/// <summary>True when the product can target a device.</summary>
	public bool Devices { get; init; } = true;

	/// <summary>True when the product assembles the user interface of an application from controls.</summary>
	public bool Designer { get; init; } = true;

	/// <summary>True when the product navigates code.</summary>
	public bool CodeNavigation { get; init; } = true;

	/// <summary>True when the product has a Properties window.</summary>
	public bool PropertiesWindow { get; init; } = true;

	/// <summary>True when the product completes what the programmer is typing.</summary>
	public bool Completion { get; init; } = true;

	/// <summary>True when the product uses language servers.</summary>
	public bool LanguageServers { get; init; } = true;

	/// <summary>True when the product has an Error List window.</summary>
	public bool ErrorListWindow { get; init; } = true;

	/// <summary>True when the product has a terminal.</summary>
	public bool Terminal { get; init; } = true;

	/// <summary>True when the product works with Git.</summary>
	public bool Git { get; init; } = true;

	/// <summary>The product with its terminal and version control switched off.</summary>
	public Product Sandboxed() => this with { Terminal = false, Git = false };

	/// <summary>True when the product can preview the user interface it is designing.</summary>
	public bool Preview { get; init; } = true;

	/// <summary>True when the product builds the programs it loads.</summary>
	public bool Building { get; init; } = true;

	/// <summary>True when the product has a Folders window.</summary>
	public bool Folders { get; init; } = true;

	/// <summary>True when a solution is a file.</summary>
	public bool SolutionFiles { get; init; } = true;

	/// <summary>True when the product takes its plugins from the disk.</summary>
	public bool Plugins { get; init; } = true;

	/// <summary>The plugins a product takes even when <see cref="Plugins"/> is off.</summary>
	public IReadOnlyList<string> AllowedPlugins { get; init; }

	/// <summary>True when the product asks for a project when it starts.</summary>
	public bool NewProjectOnStartup { get; init; } = true;

	/// <summary>The tool windows opened by default.</summary>
	public IReadOnlyList<string> OpenToolWindows { get; init; } = [];

	/// <summary>True when a product opens only its own tool windows.</summary>
	public bool OtherToolWindowsClosed { get; init; }

	/// <summary>The tool windows a product keeps in the document dock.</summary>
	public IReadOnlyList<string> DocumentToolWindows { get; init; } = [];

	/// <summary>How big a tool window is when it is opened, by its name.</summary>
	public IReadOnlyDictionary<string, double> ToolWindowSizes { get; init; } = new Dictionary<string, double>();

	/// <summary>The folder this product keeps its settings in: the data folder under <see cref="DataRoot"/> for the chosen directory.</summary>
	public string DataDirectory => Path.Combine(DataRoot(Environment.GetEnvironmentVariable(DataRootVariable)), DataFolder);

	/// <summary>The folder all of the products keep their settings in - the chosen directory, or one under the application data folder.</summary>
	public static string DataRoot(string? chosen) =>
		string.IsNullOrWhiteSpace(chosen)
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TordaTia")
			: Path.GetFullPath(chosen.Trim());
}
