using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>
/// Rend à son nouveau nom tout ce que Sentinelle a laissé sur le poste : le
/// dossier de données et la tâche de démarrage automatique.
/// </summary>
public static class LegacyMigration
{
    private const string OldName = "Sentinelle";

    /// <summary>
    /// À appeler avant que rien d'autre ne lise le dossier.
    /// </summary>
    public static void Run()
    {
        // The folder moves before the task is touched, so a failure in the task step never leaves
        // the data half-moved.
        MoveDataFolder();
        MoveAutoStartTask();
    }

    /// <summary>
    /// Déplace, ou à défaut copie, sans jamais supprimer : en cas de doute, c'est
    /// l'ancien dossier qui survit, jamais l'inverse.
    /// </summary>
    private static void MoveDataFolder()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var from = Path.Combine(appData, OldName);
        var to = Path.Combine(appData, "Zenvorix");

        // The existence checks sit inside the try, so the fallback copy can run after a check that
        // threw; CopyDirectory never overwrites, so nothing existing is lost.
        try
        {
            // Jamais d'écrasement : une nouvelle installation a pu démarrer et
            // poser ses propres fichiers, ce serait les détruire.
            if (!Directory.Exists(from) || Directory.Exists(to))
            {
                return;
            }

            // Le plus souvent un simple renommage — instantané.
            Directory.Move(from, to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // À cheval sur deux volumes, ou un fichier ouvert juste au moment T.
            try
            {
                // A failed Move leaves the old folder in place, so the copy reads from an intact
                // source; a partial copy can remain if it fails midway.
                CopyDirectory(from, to);
            }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
            {
                // L'ancien dossier reste intact.
                AppLog.Error("Migration du dossier de données", inner);
            }
        }
    }

    private static void CopyDirectory(string from, string to)
    {
        // Subfolders are created first so each File.Copy finds its parent directory; empty
        // subfolders are carried over too.
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }
        // Creates the root even when the source holds no subfolders or no files.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // overwrite: false makes a second run over a partial copy throw IOException rather
            // than replace files.
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: false);
        }
    }

    /// <summary>
    /// Le démarrage automatique se remplace par la voie supportée : renommer une
    /// tâche planifiée n'existe pas.
    /// </summary>
    private static void MoveAutoStartTask()
    {
        try
        {
            // API COM du planificateur de tâches.
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null)
            {
                return;
            }

            // The late-bound COM object is why a RuntimeBinderException is caught below.
            dynamic scheduler = Activator.CreateInstance(type)!;
            scheduler.Connect();
            var root = scheduler.GetFolder(@"\");

            dynamic task;
            try
            {
                task = root.GetTask(OldName);
            }
            catch (Exception ex) when (ex is COMException or System.IO.FileNotFoundException)
            {
                // A missing task surfaces as an exception here, not as null.
                return; // jamais demandé : il n'y a rien à reprendre
            }

            // Read before deletion: the flag decides whether auto-start is recreated.
            bool wasEnabled = task.Enabled;
            // If the recreation below throws, the old task is already gone and auto-start stays
            // off until asked again.
            root.DeleteTask(OldName, 0);

            // Recréée sous le nouveau nom.
            if (wasEnabled)
            {
                AutoStart.SetEnabled(true);
            }

            AppLog.Info("Ancienne tâche de démarrage « Sentinelle » remplacée par celle de Zenvorix.");
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException
                                or InvalidOperationException
                                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Pas de privilèges, format inattendu : jamais bloquant. Le démarrage
            // automatique sera simplement redemandé depuis les paramètres.
            AppLog.Error("Reprise du démarrage automatique de Sentinelle", ex);
        }
    }
}
