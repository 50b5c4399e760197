/*
 * Runs an end-to-end check of leftover scanning and removal. It plants registry keys, registry
 * values, a dummy executable and a Start menu shortcut under test-only names, then passes that
 * program to ProgramInventory, LeftoverScanner and LeftoverRemover and writes a text report to the
 * given file. The traces array holds one presence probe per planted item and is checked three
 * times: after planting, after removal and after the test's own cleanup. Anchors must be captured
 * before the program folder is deleted and before Scan runs.
 */
using System.Text;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Test de bout en bout de la désinstallation avancée.
///
/// Le but est de vérifier le comportement : créer de vraies traces comme un
/// installeur en laisserait, puis vérifier que le balayage les retrouve
/// toutes et que la suppression les efface sans rien laisser.
///
/// Tout est dans des noms clairement factices (« ZenvorixTestProgramme »,
/// CLSID inexistant) : aucun programme réel n'est touché.
/// </summary>
public static class UninstallSelfTest
{
    /// <summary>
    /// Serves as the Uninstall subkey name, the DisplayName and the folder name. The inventory
    /// lookup matches it exactly, so renaming one without the others makes First throw.
    /// </summary>
    private const string Name = "ZenvorixTestProgramme";
    /// <summary>
    /// Used for the COM registration, the context-menu handler and the Approved value. It is also
    /// one of the three substrings that mark a leftover as belonging to the test.
    /// </summary>
    private const string Clsid = "{7E57AB1E-0000-4000-8000-6A7264797801}";

    private const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";
    /// <summary>
    /// The MuiCache value name is the full exe path plus ".FriendlyAppName", so planting, probing
    /// and cleanup must all build it from the same exe string.
    /// </summary>
    private const string MuiCache = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";

    /// <summary>
    /// The log is written to outputFile in the inner finally, so a report is produced even when
    /// planting, scanning or removal throws.
    /// </summary>
    public static void Run(string outputFile)
    {
        var log = new StringBuilder();
        // This folder is under Program Files and several keys go under HKLM, which normally needs
        // elevation. Without it, the first write throws and the run is logged as ERREUR.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Name);
        string exe = Path.Combine(dir, "gardyxtest.exe");
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                   "ZenvorixTest raccourci.lnk");

        RegistryKey hkcu = Registry.CurrentUser;
        // HKLM is opened with the 64-bit view explicitly, so the machine keys land in the same
        // view whatever the process bitness. It is disposed in the outer finally, while hkcu is
        // the shared Registry.CurrentUser handle and is left open.
        RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        try
        {
            // Declared outside the inner try so the cleanup can delete the removal's backup
            // folder. It stays null when the run stops before removal.
            string? backup = null;

            // Chaque trace posée, dans l'ordre où l'on vérifie leur retrait.
            var traces = new (string Name, Func<bool> Present)[]
            {
                ("Déclaration de désinstallation",
                    () => KeyExists(hkcu, $@"{CurrentVersion}\Uninstall\{Name}")),
                ("Type de fichier (utilisateur)",
                    () => KeyExists(hkcu, @"Software\Classes\ZenvorixTest.fichier")),
                ("Type de fichier (machine)",
                    () => KeyExists(hklm, @"SOFTWARE\Classes\ZenvorixTest.machine")),
                ("Proposition « Ouvrir avec »",
                    () => ValueExists(hkcu, @"Software\Classes\.gardyxtest\OpenWithProgids", "ZenvorixTest.fichier")),
                ("Composant enregistré",
                    () => KeyExists(hklm, $@"SOFTWARE\Classes\CLSID\{Clsid}")),
                ("Entrée du clic droit",
                    () => KeyExists(hklm, @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\ZenvorixTest")),
                ("Extension approuvée",
                    () => ValueExists(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved", Clsid)),
                ("Lancement au démarrage",
                    () => ValueExists(hkcu, $@"{CurrentVersion}\Run", "ZenvorixTestLancement")),
                ("App Paths",
                    () => KeyExists(hkcu, $@"{CurrentVersion}\App Paths\gardyxtest.exe")),
                ("Cache de l'Explorateur",
                    () => ValueExists(hkcu, MuiCache, exe + ".FriendlyAppName")),
                ("Raccourci du menu Démarrer",
                    () => File.Exists(link)),
            };

            // Planting happens inside this try so that a failure partway through still reaches the
            // finally, which deletes whatever was created.
            try
            {
                // --- 1. Poser les traces -------------------------------------
                Directory.CreateDirectory(dir);
                // The executable only has to exist as a file. Its content is irrelevant and it is
                // never run.
                File.WriteAllText(exe, "test");

                using (RegistryKey k = hkcu.CreateSubKey($@"{CurrentVersion}\Uninstall\{Name}"))
                {
                    k.SetValue("DisplayName", Name);
                    k.SetValue("UninstallString", $"\"{exe}\" /uninstall");
                    k.SetValue("InstallLocation", dir);
                }
                using (RegistryKey k = hkcu.CreateSubKey(@"Software\Classes\ZenvorixTest.fichier\shell\open\command"))
                    k.SetValue("", $"\"{exe}\" \"%1\"");
                using (RegistryKey k = hklm.CreateSubKey(@"SOFTWARE\Classes\ZenvorixTest.machine\shell\open\command"))
                    k.SetValue("", $"\"{exe}\" \"%1\"");
                using (RegistryKey k = hkcu.CreateSubKey(@"Software\Classes\.gardyxtest\OpenWithProgids"))
                    k.SetValue("ZenvorixTest.fichier", "");
                using (RegistryKey k = hklm.CreateSubKey($@"SOFTWARE\Classes\CLSID\{Clsid}\InprocServer32"))
                    k.SetValue("", Path.Combine(dir, "shell.dll"));
                using (RegistryKey k = hklm.CreateSubKey(@"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\ZenvorixTest"))
                    k.SetValue("", Clsid);
                // The Approved key is opened, not created. If it is absent, the value is silently
                // skipped, that probe stays false and the created count falls below traces.Length.
                using (RegistryKey? k = hklm.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved", true))
                    k?.SetValue(Clsid, "Zenvorix test");
                using (RegistryKey k = hkcu.CreateSubKey($@"{CurrentVersion}\Run"))
                    k.SetValue("ZenvorixTestLancement", $"\"{exe}\" --tray");
                using (RegistryKey k = hkcu.CreateSubKey($@"{CurrentVersion}\App Paths\gardyxtest.exe"))
                    k.SetValue("", exe);
                using (RegistryKey k = hkcu.CreateSubKey(MuiCache))
                    k.SetValue(exe + ".FriendlyAppName", "Zenvorix test");
                CreateShortcut(link, exe);

                // Runs every probe once. A result such as 10 / 11 shows that a planting did not
                // take, without stopping the run.
                log.AppendLine($"Traces créées : {traces.Count(t => t.Present())} / {traces.Length}");

                // --- 2. Le balayage retrouve-t-il tout ? ---------------------
                var programs = ProgramInventory.GetDesktopPrograms();
                // First throws InvalidOperationException if the planted Uninstall entry is not
                // listed. The catch records that as ERREUR and cleanup still runs.
                InstalledProgram program = programs.First(p => p.Name == Name);

                // En production, la fenêtre capture les dossiers AVANT de
                // lancer le désinstalleur puis passe cette capture au balayage :
                // un désinstalleur qui supprime lui-même son dossier ne
                // s'efface alors pas des résultats. Le test le vérifie.
                IReadOnlyList<LeftoverAnchor> anchors =
                    LeftoverScanner.CaptureAnchors(program, programs, CancellationToken.None);
                log.AppendLine("Dossiers relevés avant désinstallation : "
                    + string.Join(" ; ", anchors.Select(a => $"{a.Path} [{a.Confidence}]")));

                // Deletes the folder to stand in for the uninstaller. This must come after
                // CaptureAnchors, which can only record folders that still exist.
                Directory.Delete(dir, recursive: true);

                IReadOnlyList<Leftover> leftovers =
                    LeftoverScanner.Scan(program, programs, CancellationToken.None, anchors, null);

                log.AppendLine($"Restes trouvés : {leftovers.Count}");
                // Confidence and Kind are left-aligned in 8- and 14-character columns so the
                // report lines up.
                foreach (Leftover leftover in leftovers)
                    log.AppendLine($"  {leftover.Confidence,-8} {leftover.Kind,-14} {leftover.DisplayPath}   ({leftover.Reason})");

                // Tout élément qui n'appartient pas au test arrête tout avant
                // la moindre suppression.
                var strangers = leftovers
                    .Where(f =>
                        !f.DisplayPath.Contains("ZenvorixTest", StringComparison.OrdinalIgnoreCase) &&
                        !f.DisplayPath.Contains("gardyxtest", StringComparison.OrdinalIgnoreCase) &&
                        !f.DisplayPath.Contains(Clsid, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // A leftover passes only if its display path contains one of the three markers,
                // ignoring case; for example, a path ending in ".gardyxtest\OpenWithProgids"
                // passes through "gardyxtest". The return skips removal, but the finally cleanup
                // and log write still run.
                if (strangers.Count > 0)
                {
                    log.AppendLine("ARRÊT : éléments étrangers au test, rien n'a été supprimé :");
                    foreach (Leftover leftover in strangers) log.AppendLine("  " + leftover.DisplayPath);
                    return;
                }

                // --- 3. Supprimer --------------------------------------------
                // On ne propose que les lignes marquées supprimables :
                // Examiner reste à la main.
                RemovalReport report = LeftoverRemover.Remove(Name, leftovers.Where(f => f.Confidence != Confidence.Review).ToList());
                // Kept right after removal so the finally can delete the backup folder even if a
                // later step throws.
                backup = report.BackupFolder;
                // Only failed outcomes are listed individually; successes show up in the count
                // alone.
                log.AppendLine($"Suppression : {report.Succeeded} réussie(s), {report.Failed} échec(s)");
                foreach (RemovalOutcome o in report.Outcomes.Where(o => !o.Success))
                    log.AppendLine($"  ÉCHEC {o.Item.DisplayPath} : {o.Error}");

                // --- 4. Vérifier ---------------------------------------------
                var remaining = traces.Where(t => t.Present()).Select(t => t.Name).ToList();
                // Reruns the same probes as the creation count, so the two figures compare
                // directly. An empty list means all traces.Length items are gone.
                log.AppendLine(remaining.Count == 0
                    ? $"RÉSULTAT : les {traces.Length} traces ont toutes été retirées."
                    : $"RÉSULTAT : {remaining.Count} trace(s) oubliée(s) : {string.Join(", ", remaining)}");

                // The backup folder is assumed to exist; if it is missing this throws and
                // the run is logged as ERREUR.
                log.AppendLine($"Sauvegarde : {Directory.EnumerateFiles(report.BackupFolder).Count()} fichier(s)");
            }
            catch (Exception ex) { log.AppendLine($"ERREUR : {ex}"); }
            finally
            {
                // --- 5. Nettoyage de sécurité du test lui-même ------------
                Try(() => { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); });
                // Each cleanup step is wrapped in Try so one failing step cannot skip the rest.
                // Keys removed by the remover are not errors, because every DeleteSubKeyTree
                // passes throwOnMissingSubKey: false.
                Try(() => File.Delete(link));
                Try(() => hkcu.DeleteSubKeyTree($@"{CurrentVersion}\Uninstall\{Name}", throwOnMissingSubKey: false));
                Try(() => hkcu.DeleteSubKeyTree(@"Software\Classes\ZenvorixTest.fichier", throwOnMissingSubKey: false));
                Try(() => hklm.DeleteSubKeyTree(@"SOFTWARE\Classes\ZenvorixTest.machine", throwOnMissingSubKey: false));
                Try(() => hkcu.DeleteSubKeyTree(@"Software\Classes\.gardyxtest", throwOnMissingSubKey: false));
                Try(() => hklm.DeleteSubKeyTree($@"SOFTWARE\Classes\CLSID\{Clsid}", throwOnMissingSubKey: false));
                Try(() => hklm.DeleteSubKeyTree(@"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\ZenvorixTest",
                    throwOnMissingSubKey: false));
                // Approved, Run and MuiCache are shared keys holding other programs' entries, so
                // only the test's single value is deleted, never the key itself.
                Try(() =>
                {
                    using RegistryKey? k = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved", true);
                    k?.DeleteValue(Clsid, throwOnMissingValue: false);
                });
                Try(() =>
                {
                    using RegistryKey? k = hkcu.OpenSubKey($@"{CurrentVersion}\Run", true);
                    k?.DeleteValue("ZenvorixTestLancement", throwOnMissingValue: false);
                });
                Try(() => hkcu.DeleteSubKeyTree($@"{CurrentVersion}\App Paths\gardyxtest.exe", throwOnMissingSubKey: false));
                Try(() =>
                {
                    using RegistryKey? k = hkcu.OpenSubKey(MuiCache, true);
                    k?.DeleteValue(exe + ".FriendlyAppName", throwOnMissingValue: false);
                });
                // Stays a no-op when the run stopped before removal, because backup is still null.
                Try(() => { if (backup is not null) Directory.Delete(backup, recursive: true); });

                // A second count after cleanup: a non-zero number means the test itself left
                // traces behind, independently of the remover's result.
                log.AppendLine($"Après nettoyage du test : {traces.Count(t => t.Present())} trace(s) restante(s), "
                               + $"dossier présent : {Directory.Exists(dir)}");

                File.WriteAllText(outputFile, log.ToString(), Encoding.UTF8);
            }
        }
        finally
        {
            // Only the HKLM handle opened by this method is disposed here.
            hklm.Dispose();
        }
    }

    // --- Outils ----------------------------------------------------------

    private static void CreateShortcut(string link, string target)
    {
        // WScript.Shell par liaison tardive : aucune référence COM à ajouter.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        // CreateShortcut returns an object describing the .lnk file; nothing is written to disk
        // until Save is called.
        dynamic shortcut = shell.CreateShortcut(link);
        shortcut.TargetPath = target;
        shortcut.Save();
    }

    /// <summary>
    /// Opens the key read-only; a null result means the key is absent.
    /// </summary>
    private static bool KeyExists(RegistryKey root, string path)
    {
        using RegistryKey? key = root.OpenSubKey(path);
        return key is not null;
    }

    private static bool ValueExists(RegistryKey root, string path, string name)
    {
        using RegistryKey? key = root.OpenSubKey(path);
        // A missing key and a missing value both count as absent. An empty-string value, like the
        // OpenWithProgids entry, still counts as present because GetValue returns "" rather than
        // null.
        return key?.GetValue(name) is not null;
    }

    /// <summary>
    /// Nettoyage de secours : une erreur sur une trace ne doit pas en
    /// empêcher l'examen des autres.
    /// </summary>
    private static void Try(Action action)
    {
        // Only IO, access, security and argument exceptions are swallowed. Any other exception
        // type propagates out of the finally and skips the remaining cleanup and the log write.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException or ArgumentException) { }
    }
}
