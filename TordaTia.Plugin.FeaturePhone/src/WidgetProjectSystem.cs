using System.IO;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Lets the unified Projects panel show — and open — the Cloud Phone widget a loose
/// <c>cloudphone.json</c> describes: loaded when the widget has no package.json, the plain shape with
/// nothing for build to do.</summary>
internal sealed class WidgetProjectSystem : IProjectSystem
{
	public string Id => "featurephone.cloudphone";
	public string DisplayName => "Cloud Phone widget";

	/// <summary>
	/// A widget with a package.json is not loaded here.
	/// </summary>
	public bool CanLoad(string folder) =>
		File.Exists(Path.Combine(folder, Widget.FileName))
		&& !File.Exists(Path.Combine(folder, "package.json"));

	public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
	{
		Widget widget = Widget.Read(folder);
		ProjectNode node = new(widget.Name, ProjectNodeKind.Project)
		{
			Path = widget.File,
			Detail = widget.Url is { } url ? $"Cloud Phone widget · {url}" : "Cloud Phone widget",
			ContentDirectory = folder,
			IsExpanded = true,
			IsRunnable = true,
		};
		return Task.FromResult(node);
	}

	/// <summary>
	/// Either file counts as a project file, matched by name alone and ignoring case.
	/// </summary>
	public bool IsProjectFile(string path) =>
		Path.GetFileName(path).Equals(Widget.FileName, StringComparison.OrdinalIgnoreCase)
		|| Path.GetFileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase);
}
