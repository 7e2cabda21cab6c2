using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Logging;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using RedCedar;

namespace TordaTia.Studio;

public static class Program
{
    /// <summary>Runs an instance in a data folder of its own, so several can
    /// run side by side.</summary>
    public const string DataDirectoryArgument = "--data-dir";

    [STAThread]
    public static void Main(string[] args)
        => Run(Product.Studio, args);

    /// <summary>One shell, any product: each product calls this with its
    /// own <see cref="Product"/>, which becomes <see cref="Product.Current"/>.</summary>
    public static void Run(Product product, string[] args)
    {
        // A sandboxed run uses the product's sandboxed form.
        Product.Current = AppSandbox.IsActive ? product.Sandboxed() : product;

        // The data-folder argument is taken out before AppMode or Avalonia see the arguments.
        args = TakeDataDirectory(args, out var folder);
        AppMode.Initialize(Identity, args);
        // "--dev" (exact case) is stripped only after AppMode.Initialize has seen it, so Avalonia
        // never receives it.
        args = [.. args.Where(a => a != "--dev")];
        if (folder is not null)
            Environment.SetEnvironmentVariable("TORDATIA_DATA_DIR", folder);
        // This runs before the window starts, so every tool process launched afterwards inherits
        // the settings.
        OptOutOfToolTelemetry();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception failure)
        {
            // The bottom of the log: a crash that escapes the event loop would otherwise vanish.
            App.Crashes?.Write(failure, "Fatal error");
            // Rethrowing keeps the process failing after the crash is logged.
            throw;
        }
    }

    /// <summary>Stops tools under Studio from reporting home: child processes
    /// inherit the environment.</summary>
    internal static void OptOutOfToolTelemetry()
    {
        foreach (var (variable, value) in new[]
        {
            ("DOTNET_CLI_TELEMETRY_OPTOUT", "1"),
            ("POWERSHELL_TELEMETRY_OPTOUT", "1"),
            ("NG_CLI_ANALYTICS", "false"),
        })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                Environment.SetEnvironmentVariable(variable, value);
    }

    /// <summary>The identity the app registers with RedCedar for the current product.</summary>
    internal static AppIdentity Identity
        => new(Product.Current.Name, $"dev.ixsavia.{Product.Current.Command}")
        {
            EnvironmentPrefix = "TORDATIA",
        };

    /// <summary>Pulls "--data-dir &lt;folder&gt;" or "--data-dir=&lt;folder&gt;" out of
    /// the arguments: one folder per instance, so several can run side by side.</summary>
    internal static string[] TakeDataDirectory(string[] args, out string? folder)
    {
        folder = null;
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // The match ignores case. A trailing "--data-dir" with no value is dropped and changes
            // nothing.
            if (string.Equals(args[i], DataDirectoryArgument, StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                    folder = args[++i];
                continue;
            }
            if (args[i].StartsWith(DataDirectoryArgument + "=", StringComparison.OrdinalIgnoreCase))
            {
                folder = args[i][(DataDirectoryArgument.Length + 1)..];
                continue;
            }
            rest.Add(args[i]);
        }
        // "--data-dir=" or a blank value counts as no folder.
        if (string.IsNullOrWhiteSpace(folder))
            folder = null;
        return [.. rest];
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Avalonia's framework warnings and errors go to the app's log.
        Logger.Sink = new AvaloniaLogSink(LogEventLevel.Warning);
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
    }
}
