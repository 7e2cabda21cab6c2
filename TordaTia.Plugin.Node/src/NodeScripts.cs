/*
 * Runs package.json scripts and dependency installs in a terminal, using the project's package
 * manager and the currently selected Node version. ChooseAndRunAsync collects scripts from the
 * root package.json and its workspace folders, lets the user pick one, then calls RunScriptAsync.
 * RunScriptAsync and InstallAsync both resolve the manager through ManagerAsync first. If that
 * returns null, the user has already been shown a message and they return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

internal sealed class NodeScripts
{
    private IPluginContext context;
    private NodeVersions versions;
    public NodeScripts(IPluginContext context, NodeVersions versions) { this.context = context; this.versions = versions; }
    public async System.Threading.Tasks.Task RunScriptAsync(string packageJson, string script)
    {
        var manager = await ManagerAsync(packageJson);
        if (manager == null) { return; }
        var package = NodePackage.Read(packageJson);
        // The first argument is the command line shown to the user, with the sub-project label
        // added. The executable path and argument array are what actually run, in the package's
        // own directory.
        context.Shell.RunInTerminal(manager.Value.Executable + " run " + script + Where(package), manager.Value.Path, NodeTools.RunScriptArguments(manager.Value.Executable, script, new string[0]), package.Directory, NodeTools.Environment(versions.Current));
    }
    public async System.Threading.Tasks.Task InstallAsync(string packageJson)
    {
        var manager = await ManagerAsync(packageJson);
        if (manager == null) { return; }
        var package = NodePackage.Read(packageJson);
        // Install takes no script name, so its argument array is fixed.
        context.Shell.RunInTerminal(manager.Value.Executable + " install" + Where(package), manager.Value.Path, new string[] { "install" }, package.Directory, NodeTools.Environment(versions.Current));
        context.Shell.SetStatus(manager.Value.Executable + " install: see the Terminal; Project Explorer shows the installed versions when it's done.");
    }
    public async System.Threading.Tasks.Task ChooseAndRunAsync()
    {
        var root = context.Workspace.RootPath;
        if (root == null || !File.Exists(System.IO.Path.Combine(root, "package.json")))
        {
            await context.Shell.ShowMessageAsync("Run Script", "This folder has no package.json.", "OK");
            return;
        }
        var scripts = new List<(string PackageJson, string Where, string Name, string Command)>();
        // Adds a package's scripts, then recurses into each of its workspace folders. A
        // package.json that can't be read is skipped, but scripts already collected from other
        // files are kept.
        void Add(string packageJson)
        {
            // A package with no name is labelled by its folder name, so "/repo/packages/api"
            // becomes "api".
            try { var package = NodePackage.Read(packageJson); var name = package.Name ?? System.IO.Path.GetFileName(package.Directory); scripts.AddRange(package.Scripts.Select(s => (packageJson, name, s.Key, s.Value))); foreach (var folder in package.WorkspaceFolders()) { Add(System.IO.Path.Combine(folder, "package.json")); } }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { /* unreadable package.json -- leave it out */ }
        }
        Add(System.IO.Path.Combine(root, "package.json"));
        if (scripts.Count == 0) { await context.Shell.ShowMessageAsync("Run Script", "package.json has no scripts.", "OK"); return; }
        // Labels are shown only when scripts come from more than one package.json. For example, a
        // root with "build" plus a workspace "api" with "start" gives two choices, each tagged
        // with its package.
        var several = scripts.Select(s => s.PackageJson).Distinct().Count() > 1;
        var choices = scripts.Select(s => new ChoiceItem(s.Name, s.Command, several ? s.Where : null)).ToList();
        var pick = await context.Shell.ChooseAsync("Run a package script", choices);
        // The picked index maps straight back into scripts, because choices was built from it in
        // the same order.
        if (pick != null) { await RunScriptAsync(scripts[pick.Value].PackageJson, scripts[pick.Value].Name); }
    }
    // The package manager the project asked for, refined by the workspace; null (after a
    // message) when it isn't installed.
    private async System.Threading.Tasks.Task<(string Executable, string Path)?> ManagerAsync(string packageJson)
    {
        NodePackage package;
        try { package = NodePackage.Read(packageJson); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { await context.Shell.ShowMessageAsync("Node.js", "Couldn't read " + packageJson + ": " + ex.Message, "OK"); return null; }
        // The choice of manager can depend on both the package and the workspace root.
        var executable = NodePackage.PackageManagerFor(package, context.Workspace.RootPath);
        var path = NodeTools.Find(executable, versions.Current);
        if (path != null) { return (executable, path); }
        await context.Shell.ShowMessageAsync("Node.js", executable + " wasn't found. " + NodeTools.InstallHint(executable), "OK");
        return null;
    }
    // Where the command runs when it's a sub-project rather than the opened folder.
    private string Where(NodePackage package)
    {
        var root = context.Workspace.RootPath;
        // Returns "" when the package directory is the opened folder; paths are compared without
        // trailing separators and ignoring case. Otherwise it returns " (name)", for example "
        // (api)" for /repo/packages/api under root /repo.
        return (root == null || string.Equals(System.IO.Path.GetFullPath(package.Directory).TrimEnd(System.IO.Path.DirectorySeparatorChar), System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) ? "" : " (" + (package.Name ?? System.IO.Path.GetFileName(package.Directory)) + ")";
    }
}
