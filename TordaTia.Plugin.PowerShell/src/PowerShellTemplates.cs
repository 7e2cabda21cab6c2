/*
 * Registers two project templates, a standalone script and a script module, whose factory
 * delegates write files synchronously and wrap the outcome in a completed Task. CreateScript emits
 * one .ps1 file. CreateModule emits a manifest and a .psm1 in a folder named after the project,
 * plus a Pester test in a sibling Tests folder. Every file goes through Write, which creates
 * missing folders and normalizes line endings and encoding. Each result carries the path of the
 * main file produced.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.PowerShell;

// Project templates for PowerShell work.
internal static class PowerShellTemplates {
    private const string Category = "PowerShell";

    /// <summary>
    /// The two discarded delegate arguments are never used, and both templates finish their work
    /// before returning, so callers always receive an already completed task.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ProjectTemplate> All() =>
    [
        new ProjectTemplate(
            "powershell.script",
            "PowerShell Script",
            Category,
            (request, _, _) => Task.FromResult(CreateScript(request)))
        {
            Description = "A script with parameters and comment-based help, which Run starts and F5 debugs",
            Icon = ProjectTemplateIcon.Powershell,
            Badge = "PS",
            DefaultName = "Script",
            Order = 0,
        },
        new ProjectTemplate(
            "powershell.module",
            "PowerShell Module",
            Category,
            (request, _, _) => Task.FromResult(CreateModule(request)))
        {
            Description = "A script module with its manifest, and a Pester test for Test Explorer",
            Icon = ProjectTemplateIcon.Module,
            Badge = "PS",
            DefaultName = "Module",
            Order = 10,
        },
    ];

    internal static ProjectTemplateResult CreateScript(ProjectTemplateRequest request)
    {
        // The project name is inserted as given into both the file name and the help example, so a
        // name of Deploy yields Deploy.ps1 with the example ./Deploy.ps1 -Name World.
        var script = Write(request.ProjectDirectory, request.Name + ".ps1", $"""
            <#
            .SYNOPSIS
                Greets someone.
            .EXAMPLE
                ./{request.Name}.ps1 -Name World
            #>
            [CmdletBinding()]
            param(
                [string]$Name = 'World'
            )

            Write-Output "Hello, $Name!"
            """);
        return new ProjectTemplateResult(true, script);
    }

    internal static ProjectTemplateResult CreateModule(ProjectTemplateRequest request)
    {
        var module = request.Name;
        var quote = (System.Func<string, string>)PowerShellDebugProvider.Quote;
        // The $$ raw literal keeps the hashtable braces literal and interpolates only double
        // braces. Variable strings pass through Quote, and a new GUID is generated on every call.
        Write(request.ProjectDirectory, Path.Combine(module, module + ".psd1"), $$"""
            @{
                RootModule        = {{quote(module + ".psm1")}}
                ModuleVersion     = '0.1.0'
                GUID              = '{{Guid.NewGuid()}}'
                Author            = {{quote(Environment.UserName)}}
                Description       = {{quote("The " + module + " module.")}}
                PowerShellVersion = '5.1'
                FunctionsToExport = @('Get-Greeting')
                CmdletsToExport   = @()
                VariablesToExport = @()
                AliasesToExport   = @()
            }
            """);
        var psm1 = Write(request.ProjectDirectory, Path.Combine(module, module + ".psm1"), """
            function Get-Greeting {
                <#
                .SYNOPSIS
                    Returns a greeting for someone.
                #>
                [CmdletBinding()]
                param(
                    [Parameter(Mandatory)]
                    [string]$Name
                )

                "Hello, $Name!"
            }

            Export-ModuleMember -Function Get-Greeting
            """);
        // The test locates the manifest relative to its own folder, so Tests and the module folder
        // must stay siblings under the project directory.
        Write(request.ProjectDirectory, Path.Combine("Tests", module + ".Tests.ps1"), $$"""
            BeforeAll {
                Import-Module (Join-Path $PSScriptRoot {{quote($"../{module}/{module}.psd1")}}) -Force
            }

            Describe 'Get-Greeting' {
                It 'greets someone by name' {
                    Get-Greeting -Name 'World' | Should -Be 'Hello, World!'
                }
            }
            """);
        // The module source file is reported as the main file, not the manifest.
        return new ProjectTemplateResult(true, psm1);
    }

    private static string Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings become LF, and trailing newlines collapse to exactly one, so "a\r\n\r\n"
        // becomes "a\n". The encoder also writes a UTF-8 byte order mark.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(true));
        return path;
    }
}
