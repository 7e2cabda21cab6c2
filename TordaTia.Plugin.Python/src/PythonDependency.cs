/*
 * Carries one dependency as a name, a version specifier and a group.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Python;

internal sealed record PythonDependency(string Name, string Specifier, string Group);
