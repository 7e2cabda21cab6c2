using Avalonia.Controls;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Publica a aplicação Android do projeto aberto assinada com uma chave do usuário
/// (DEV-280/DEV-282). O keystore é lido e gravado por <see cref="AndroidKeystore"/>, e a
/// pasta do pacote assinado abre no fim.
/// </summary>
internal sealed class DotNetAndroidSigning(IPluginContext context)
{
    private string? _scannedRoot;
    private List<string> _apps = [];

    /// <summary>
    /// As duas senhas que o Android precisa: a do keystore e a da chave.
    /// O signing do .csproj lê as senhas dali em vez de por linha de comando, que
    /// apareceria na lista de processos.
    /// </summary>
    private const string StoreVariable = "TORDATIA_ANDROID_STORE_PASSWORD";
    private const string KeyVariable = "TORDATIA_ANDROID_KEY_PASSWORD";

    private IOutputPane Output => context.Output.GetPane(".NET");

    /// <summary>
    /// Os apps do workspace, do mesmo jeito que a sondagem do build: <c>.csproj</c> com
    /// alvo Android e <c>OutputType</c> executável (não a library que o app referencia).
    /// Cacheada pelo workspace.
    /// </summary>
    public IReadOnlyList<string> Apps()
    {
        var root = context.Workspace.RootPath;
        // The cache is keyed by the workspace root; Refresh clears the key so the next call scans
        // again.
        if (root != _scannedRoot)
        {
            _scannedRoot = root;
            _apps = DotNetBuildProvider.FindApps(root, p => DotNetAndroidProvider.AndroidFramework(p) is not null);
        }
        return _apps;
    }

    /// <summary>Zera o cache para a próxima leitura (App ▸ Refresh).</summary>
    public void Refresh() => _scannedRoot = null;

    public async Task PublishAsync()
    {
        var apps = Apps();
        if (apps.Count == 0)
        {
            await context.Shell.ShowMessageAsync(
                "Publish Signed Android App",
                "The open folder has no .NET app with an Android target.",
                ["OK"]);
            return;
        }

        if (await DotNetBuildProvider.ChooseAppAsync(context, apps) is not { } project) return;

        var form = AndroidKeystore.SigningForm(
            context,
            owner => AndroidKeystore.CreateAsync(context, Keytool(), Output, owner));
        if (!await form.ShowAsync()) return;
        AndroidKeystore.Remember(context.Settings, form);

        var output = Output;
        output.Activate();

        // Apps only lists projects with an Android framework, so the value is present here; the
        // first element is the framework passed to -f.
        var framework = DotNetAndroidProvider.AndroidFramework(project).Value.Item1;
        // Taken before the publish runs, so Published can tell this run's package from older ones.
        var started = DateTime.UtcNow;
        output.WriteLine($"Publishing {Path.GetFileNameWithoutExtension(project)} ({framework}, Release) signed with {form.Alias} from {form.Keystore}");

        // These variables reach only the dotnet child process, where the env: references in
        // PublishProperties read them.
        var environment = new Dictionary<string, string>
        {
            [StoreVariable] = form.StorePassword,
            [KeyVariable] = form.KeyPassword.Length > 0 ? form.KeyPassword : form.StorePassword,
        };

        // A SDK do Android do computador entra como no build.
        var arguments = new List<string> { "publish", project, "-f", framework, "-c", "Release", "-nologo" };
        arguments.AddRange(PublishProperties(form.Keystore, form.Alias, form.Bundle));
        // Passed with CancellationToken.None, so once the form is accepted the publish cannot be
        // cancelled from here.
        arguments.AddRange(await DotNetAndroidProvider.SdkPropertiesAsync(project, framework, CancellationToken.None));

        // O publish executa o build dentro.
        var status = await ProcessRunner.RunAsync("dotnet", arguments,
            Path.GetDirectoryName(project), environment, output, CancellationToken.None);
        if (status != 0)
        {
            context.Shell.SetStatus("The signed publish failed; see Output › .NET");
            return;
        }

        // Only packages written from two seconds before the publish started onward count, so a
        // package left by an earlier publish in another RID folder is not picked up.
        var artifact = Published(Path.GetDirectoryName(project)!, form.Bundle, started);
        output.WriteLine(artifact is null
            ? "The publish finished, but no signed package was found under bin."
            : "Signed: " + artifact);
        if (artifact is not null) Reveal(Path.GetDirectoryName(artifact)!);
    }

    /// <summary>
    /// Os argumentos do -p:. A assinatura do .csproj passa por esses elementos
    /// (AndroidKeyStore e irmãos), com o caminho do keystore.
    /// As senhas seguem como <c>env:</c>, que o signing do MSBuild sabe ler, para não
    /// aparecerem na linha de comando.
    /// </summary>
    internal static string[] PublishProperties(string keystore, string alias, bool bundle) =>
    [
        "-p:AndroidKeyStore=true",
        "-p:AndroidSigningKeyStore=" + keystore,
        "-p:AndroidSigningKeyAlias=" + alias,
        $"-p:AndroidSigningStorePass=env:{StoreVariable}",
        $"-p:AndroidSigningKeyPass=env:{KeyVariable}",
        "-p:AndroidPackageFormats=" + (bundle ? "aab" : "apk"),
    ];

    /// <summary>
    /// O pacote do publish com o nome que o signing deu: <c>-Signed</c> é o assinado
    /// (APK e AAB), os demais são passos internos do pipeline. O filtro de tempo evita o
    /// pacote da publicação anterior — as pastas de RID acumulam.
    /// </summary>
    internal static string? Published(string projectDirectory, bool bundle, DateTime since)
    {
        var bin = Path.Combine(projectDirectory, "bin");
        if (!Directory.Exists(bin)) return null;
        // A file inside a folder named "publish" beats one elsewhere, and among equals the newest
        // wins. Null means no match, and the caller then only prints a note.
        return Directory.EnumerateFiles(bin, bundle ? "*-Signed.aab" : "*-Signed.apk",
                SearchOption.AllDirectories)
            .Where(f => File.GetLastWriteTimeUtc(f) >= since.AddSeconds(-2))
            .OrderByDescending(f => Path.GetFileName(Path.GetDirectoryName(f)) == "publish")
            .ThenByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    // --- JDK ---

    private static string? Keytool()
    {
        var keytool = OperatingSystem.IsWindows() ? "keytool.exe" : "keytool";
        var java = Environment.GetEnvironmentVariable("JAVA_HOME") ?? "";
        // JAVA_HOME is tried first, then the known JDKs; an unset JAVA_HOME becomes "" and is
        // dropped. Null when no keytool file exists.
        return Enumerable.Concat([java], DotNetAndroidProvider.Jdks())
            .Where(h => h.Length > 0)
            .Select(h => Path.Combine(h, "bin", keytool))
            .FirstOrDefault(File.Exists);
    }

    private static void Reveal(string folder)
    {
        try
        {
            // With UseShellExecute, the OS opens the folder in its default file manager. Failures
            // are swallowed because the path has already been written to Output.
            using var revealed = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The IDE has already said where the file is; opening the folder is a courtesy.
        }
    }
}
