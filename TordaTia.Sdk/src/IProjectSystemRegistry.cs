/*
 * Collects project systems by Register and lists them back through Systems.
 */
namespace TordaTia.Sdk;

public interface IProjectSystemRegistry
{
    void Register(IProjectSystem system);
    IReadOnlyList<IProjectSystem> Systems { get; }
}
