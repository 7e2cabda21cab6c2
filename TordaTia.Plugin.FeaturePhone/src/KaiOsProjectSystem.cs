using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// Opening a folder's a KaiOS app: a project tells its folder, the manifest
/// filename it has - <c>manifest.webapp</c> is unmistakable, but a
/// <c>manifest.webmanifest</c> is the standard name of any website's manifest,
/// so those aren't one unless they say so: <c>b2g_features</c>, the object
/// KaiOS reads and nothing else does. Which one decides what the build
/// produces.
/// </summary>
internal sealed class KaiOsProjectSystem : IProjectSystem
{
	public string Id { get; } = "featurephone.kaios";

	public string DisplayName { get; } = "KaiOS app";

	public bool CanLoad(string folder)
	{
		// package.json is every JavaScript project's entry point, and
		// cloudphone.json every cloud one's - an app with either of them is
		// that project's entry, so its folder isn't this one.
		return KaiOsApp.Read(folder) != null
			&& !File.Exists(Path.Combine(folder, "package.json"))
			&& !File.Exists(Path.Combine(folder, "cloudphone.json"));
	}

	/// <summary>
	/// The tree: a project, opened at its main manifest, with the KaiOS
	/// generations it runs on as its detail.
	/// </summary>
	public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
	{
		// This relies on CanLoad having accepted the folder, since Read returns null when neither
		// manifest qualifies.
		KaiOsApp app = KaiOsApp.Read(folder)!;
		return Task.FromResult(new ProjectNode(app.Name, ProjectNodeKind.Project)
		{
			Path = app.MainManifest,
			Detail = $"{app.Generations} app",
			ContentDirectory = folder,
			IsExpanded = true,
			IsRunnable = true,
		});
	}

	public bool IsProjectFile(string path)
	{
		string name = Path.GetFileName(path);
		// Either filename counts, in any case, with no b2g_features check here, so even a plain
		// website's manifest.webmanifest is a project file.
		return name.Equals(KaiOsApp.WebappFile, StringComparison.OrdinalIgnoreCase)
			|| name.Equals(KaiOsApp.WebmanifestFile, StringComparison.OrdinalIgnoreCase);
	}
}
