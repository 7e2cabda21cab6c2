using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>One of KaiOS's simulators: the generation it runs, the Gecko under it, and the Docker
/// container and image it runs as.</summary>
internal sealed record KaiOsSimulator(string Id, string Name, string Engine, bool IsKaiOs2, string Container, string Image, int ScreenWidth, int ScreenHeight);

/// <summary>
/// The KaiOS simulators there are, and their Docker images: an image is built from the
/// simulator's download, a folder under <paramref name="folder" /> holding the simulator with
/// the Dockerfile that runs it, once, when the simulator first starts.
/// </summary>
internal sealed class KaiOsSimulators(Docker docker, string folder)
{
  public static IReadOnlyList<KaiOsSimulator> All { get; } =
  [
    new("kaios-2.5", "KaiOS 2.5 simulator", "Gecko 48", true, "tordatia-kaios-2.5", "tordatia/kaios-simulator:2.5", 240, 320),
    new("kaios-3.0", "KaiOS 3.0 simulator", "Gecko 84", false, "tordatia-kaios-3.0", "tordatia/kaios-simulator:3.0", 240, 320),
  ];

  public static KaiOsSimulator? ById(string id) => All.FirstOrDefault(simulator => simulator.Id == id);

  /// <summary>The simulator's download: the folder its image is built from.</summary>
  public string Download(KaiOsSimulator simulator) => Path.Combine(folder, simulator.Id);

  public bool IsDownloaded(KaiOsSimulator simulator) => File.Exists(Path.Combine(Download(simulator), "Dockerfile"));

  /// <summary>Whether the simulator's image is there, building it from its download when it isn't.</summary>
  public async Task<bool> EnsureImageAsync(KaiOsSimulator simulator, IOutputPane output, CancellationToken cancellationToken)
  {
    if ((await docker.RunAsync(["image", "inspect", simulator.Image], cancellationToken)).Succeeded)
    {
      return true;
    }
    if (!IsDownloaded(simulator))
    {
      output.WriteLine($"The {simulator.Name} isn't downloaded: put it, with the Dockerfile that runs it, in {Download(simulator)}.");
      return false;
    }
    output.WriteLine($"Building the {simulator.Name}'s Docker image {simulator.Image}…");
    DockerResult built = await docker.RunAsync(["build", "--platform", "linux/amd64", "--tag", simulator.Image, Download(simulator)], cancellationToken);
    output.WriteLine((built.Output + built.Errors).TrimEnd());
    if (!built.Succeeded)
    {
      output.WriteLine($"Docker couldn't build the {simulator.Name}: {built.Problem}");
    }
    return built.Succeeded;
  }

  /// <summary>Deletes the simulator's Docker image and its download.</summary>
  public async Task RemoveAsync(KaiOsSimulator simulator, IOutputPane output, CancellationToken cancellationToken)
  {
    DockerResult removed = await docker.RunAsync(["image", "rm", "--force", simulator.Image], cancellationToken);
    output.WriteLine(removed.Succeeded ? $"Removed the Docker image {simulator.Image}." : $"The Docker image {simulator.Image} wasn't removed: {removed.Problem}");
    if (Directory.Exists(Download(simulator)))
    {
      Directory.Delete(Download(simulator), recursive: true);
      output.WriteLine($"Deleted {Download(simulator)}.");
    }
  }
}
