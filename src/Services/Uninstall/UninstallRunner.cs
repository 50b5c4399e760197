using Windows.Management.Deployment;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Lance le processus de désinstallation officiel d'un programme.
///
/// Zenvorix ne supprime <b>jamais</b> les fichiers lui-même pour un
/// programme de bureau : c'est l'affaire de son désinstalleur. Refaire
/// soi-même le travail serait le meilleur moyen de casser le système ou
/// de supprimer des fichiers nécessaires à un autre programme.
/// </summary>
public static class UninstallRunner
{
    /// <summary>Code renvoyé par Windows quand l'utilisateur refuse l'élévation.</summary>
    private const int ERROR_CANCELLED = 1223;

    /// <summary>
    /// Résultat du lancement.
    ///
    /// <see cref="LaunchResult.Started"/> ne veut pas dire « désinstallation terminée » :
    /// ça veut dire que le désinstalleur est bien parti. Certains procèdent en
    /// plusieurs étapes, et beaucoup sans code de sortie fiable.
    /// </summary>
    public static (LaunchResult Result, System.Diagnostics.Process? Process) Launch(InstalledProgram program)
    {
        // Called before anything is launched, so a test run cannot start a real uninstaller
        // through this path.
        TestSafety.Guard(nameof(UninstallRunner) + "." + nameof(Launch));

        string file;
        string args;

        if (program.MsiProductCode is { } code)
        {
            // Les produits MSI se retirent par l'installeur même :
            // laisser Windows Installer gérer tout, y compris les
            // composants partagés et l'état des autres produits.
            file = "msiexec.exe";
            // The product code is passed as is after /x; msiexec resolves the installed product
            // from it, so no path to an uninstaller file is needed.
            args = "/x " + code;
        }
        else
        {
            (file, args) = CommandLine.Split(program.UninstallString ?? "");
            // An empty or missing UninstallString yields no file, which is reported as NotFound
            // rather than attempted.
            if (file is null)
                return (LaunchResult.NotFound, null);

            // Un chemin complet qui ne mène plus à rien : le désinstalleur
            // a disparu du disque.
            if (Path.IsPathRooted(file) && !File.Exists(file))
                return (LaunchResult.NotFound, null);
        }

        // UseShellExecute : c'est ce qui permet d'atteindre les programmes qui
        // se font élever eux-mêmes (manifeste) et les fichiers ouverts par leur
        // programme associé (.msi, .msu). Pas de fenêtre masquée : l'utilisateur
        // voit et contrôle ce qui se passe.
        try
        {
            var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = true });

            // Logged only after Process.Start returned without throwing; the process may be null
            // when the shell hands the file to an already running program.
            AppLog.Info($"Désinstalleur lancé pour « {program.Name} » : {file} {args}");
            return (LaunchResult.Started, process);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
        {
            // Refuser l'UAC n'est pas un échec à signaler comme une erreur.
            return (LaunchResult.Cancelled, null);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            AppLog.Error($"Lancement du désinstalleur de « {program.Name} »", ex);
            return (LaunchResult.Failed, null);
        }
    }

    /// <summary>
    /// Retire une application du Store pour l'utilisateur.
    ///
    /// Renvoie <c>null</c> en cas de succès, sinon un message d'erreur
    /// exploitable tel quel.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> RemoveStoreAppAsync(InstalledProgram app)
    {
        TestSafety.Guard(nameof(UninstallRunner) + "." + nameof(RemoveStoreAppAsync));
        // Without a full package name there is nothing to pass to the package manager, so the
        // error message is returned directly.
        if (app.PackageFullName is null) return "Paquet introuvable.";

        try
        {
            DeploymentResult result = await new PackageManager()
                .RemovePackageAsync(app.PackageFullName);

            AppLog.Info("Application du Store supprimée : " + app.PackageFullName);
            // A successful call with an empty ErrorText means success, which this method signals
            // with null.
            return string.IsNullOrEmpty(result.ErrorText) ? null : result.ErrorText;
        }
        catch (System.Exception ex)
        {
            AppLog.Error($"Suppression de l'application « {app.Name} »", ex);
            // The exception message is returned instead of thrown, so callers only ever handle a
            // string.
            return ex.Message;
        }
    }
}
