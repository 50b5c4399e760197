/*
 * Deletes a program's leftovers after backing each one up into a fresh timestamped folder, and
 * returns one outcome per leftover. Remove sorts the items so scheduled tasks and services go
 * before registry entries and files, then sends each to the handler for its kind. Registry and
 * service handlers export a .reg file through reg.exe before deleting anything, and an export
 * failure becomes that item's error. Every handler returns null on success or an error message,
 * and a thrown exception is turned into an error too, so one bad item never stops the others. The
 * restore notes are written after the loop.
 */
namespace Zenvorix.Services.Uninstall;

public static class LeftoverRemover
{
    public static RemovalReport Remove(string programName, IReadOnlyList<Leftover> items,
                                       IProgress<int>? progress = null)
    {
        TestSafety.Guard("LeftoverRemover.Remove");
        // Characters that are invalid in file names are dropped so the name can sit in a folder
        // name. For example, "Foo: Bar?" becomes "Foo Bar".
        var safeName        = new string(programName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        var backup          = Path.Combine(BackupRoot, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss} {safeName}");
        Directory.CreateDirectory(backup);

        var outcomes        = new List<RemovalOutcome>();
        var counter         = 0;
        // Records each hive|view|key already exported (case-insensitive), so several value
        // removals under the same key produce only one .reg backup.
        var exportedKeys    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // OrderBy is stable, so items of the same rank keep their input order. Folders, files,
        // Security Center entries and any unlisted kind all share the last rank.
        foreach (var item in items.OrderBy(i => i.Kind switch
        {
            // Services et tâches d’abord (le logiciel peut relancer les fichiers
            // à l’arrêt), fichiers enfin.
            LeftoverKind.ScheduledTask      => 0,
            LeftoverKind.Service            => 1,
            LeftoverKind.RegistryValue      => 2,
            LeftoverKind.RegistryKey        => 3,
            LeftoverKind.MsiRegistration    => 4,
            _                               => 5,
        }))
        {
            // The counter is also the backup file prefix, padded to three digits. For example, 7
            // gives "007-registre.reg", so the backups sort in processing order.
            counter++;
            string? error;
            try
            {
                error = item.Kind switch
                {
                    LeftoverKind.ScheduledTask   => RemoveTask(item, backup, counter),
                    LeftoverKind.Service         => RemoveService(item, backup, counter),
                    LeftoverKind.RegistryValue   => RemoveRegistryValue(item, backup, counter, exportedKeys),
                    LeftoverKind.RegistryKey     => RemoveRegistryKey(item, backup, counter),
                    LeftoverKind.MsiRegistration => MsiRegistration.Remove(item.MsiProductCode,
                                                        Path.Combine(backup, $"{counter:000}-windows-installer.reg")),
                    LeftoverKind.SecurityCenterEntry => ForgetSecurityEntry(item, backup, counter),
                    LeftoverKind.Folder or LeftoverKind.File => RecycleBin.Send(item.FileSystemPath!),
                    _ => "Type non pris en charge."
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes this item's error, so the loop goes on to the next
                // leftover.
                error = ex.Message;
            }
            outcomes.Add(new RemovalOutcome(item, Success: error is null, Error: error));
            // Reports how many items have been handled so far, from 1 up to items.Count.
            progress?.Report(counter);
        }

        // Runs after the loop so the restore notes list every outcome, failures included.
        WriteManifest(backup, programName, outcomes);
        AppLog.Info($"Restes de « {programName} » : {outcomes.Count(o => o.Success)} supprimés, " +
                    $"{outcomes.Count(o => !o.Success)} échecs. Sauvegarde : {backup}");

        return new RemovalReport(backup, outcomes);
    }

    private static string? RemoveRegistryKey(Leftover item, string backup, int index)
    {
        // The protection check comes before the export, so a protected key produces no backup
        // file.
        if (!PathSafety.IsDeletableRegistryKey(item.Hive, item.KeyPath!))
            return "Clé protégée.";

        var exportError = ExportRegistry(item.Hive, item.View, item.KeyPath!,
                                         Path.Combine(backup, $"{index:000}-registre.reg"));
        if (exportError is not null)
            return exportError;

        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(item.Hive, item.View);
        // Because a missing key does not throw, a key that is already gone still counts as a
        // success.
        baseKey.DeleteSubKeyTree(item.KeyPath!, throwOnMissingSubKey: false);
        return null;
    }

    private static string? RemoveRegistryValue(Leftover item, string backup, int index, HashSet<string> exportedKeys)
    {
        var key = $"{item.Hive}|{item.View}|{item.KeyPath}";
        // Only the first value item for a key exports it. Later items under that key reuse that
        // backup, even though it carries the first item's index.
        if (!exportedKeys.Contains(key))
        {
            var error = ExportRegistry(item.Hive, item.View, item.KeyPath!,
                                       Path.Combine(backup, $"{index:000}-registre.reg"));
            if (error is not null)
                return error;
            exportedKeys.Add(key);
        }

        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(item.Hive, item.View);
        using var sub     = baseKey.OpenSubKey(item.KeyPath!, writable: true);
        // ValueNames takes precedence over ValueName. If the key no longer exists, sub is null,
        // nothing is deleted, and the item still succeeds.
        foreach (var name in item.ValueNames ?? new[] { item.ValueName! })
            sub?.DeleteValue(name, throwOnMissingValue: false);
        return null;
    }

    private static string? ExportRegistry(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view,
                                          string keyPath, string file)
    {
        // LocalMachine maps to HKLM, and any other hive maps to HKCU. The /reg switch picks the
        // 32- or 64-bit view, and /y overwrites an existing file.
        var root = hive == Microsoft.Win32.RegistryHive.LocalMachine ? "HKLM" : "HKCU";
        var bitness = view == Microsoft.Win32.RegistryView.Registry32 ? "/reg:32" : "/reg:64";
        var (code, output) = Run("reg.exe", "export", $"{root}\\{keyPath}", file, "/y", bitness);
        return code == 0 ? null : Loc.F($"Sauvegarde du registre impossible, rien n'a été supprimé. {output}").Trim();
    }

    private static string? ForgetSecurityEntry(Leftover item, string backup, int index)
    {
        var entry  = item.SecurityEntry!;
        var exportError = ExportRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64,
                                    entry.RegistryKeyPath,
                                    Path.Combine(backup, $"{index:000}-centre-de-securite.reg"));
        if (exportError is not null)
        {
            // Un échec de sauvegarde bloque la suppression, sauf si l’entrée est
            // déjà absente du registre (nettoyage déjà fait).
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(entry.RegistryKeyPath);
            // A key that cannot be opened is treated as already removed, so the failed export no
            // longer blocks forgetting the entry.
            if (key is not null)
                return exportError;
        }
        return Services.Security.SecurityService.ForgetSecurityCenterEntry(entry);
    }

    private static string? RemoveService(Leftover item, string backup, int index)
    {
        var name = item.ServiceName!;
        var exportError = ExportRegistry(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64,
                                    @"SYSTEM\CurrentControlSet\Services\" + name,
                                    Path.Combine(backup, $"{index:000}-service.reg"));
        if (exportError is not null)
            return exportError;

        // The stop result is ignored: a service that is already stopped simply goes on to the wait
        // and the delete.
        Run("sc.exe", "stop", name);
        // Polls up to 20 times, 500 ms apart, which is about 10 seconds. It stops early once the
        // query output no longer says RUNNING.
        for (var i = 0; i < 20; i++)
        {
            if (!Run("sc.exe", "query", name).Output.Contains("RUNNING", StringComparison.Ordinal))
                break;
            Thread.Sleep(500);
        }

        var (code, output) = Run("sc.exe", "delete", name);
        if (code == 0)
            return null;

        // Service protégé : sc delete échoue (Accès refusé). Si l’arrêt a réussi,
        // on retire sa clé de registre : le service disparaît au redémarrage.
        if (code == 5 && !name.Contains('\\') &&
            Run("sc.exe", "query", name).Output.Contains("STOPPED", StringComparison.Ordinal))
        {
            // The backslash check keeps the name a single subkey under Services, so
            // DeleteSubKeyTree cannot reach another path.
            using var services = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services", writable: true);
            services?.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            AppLog.Info($"Service protégé « {name} » retiré du registre : il disparaîtra au prochain redémarrage.");
            return null;
        }
        // Any other failure returns sc's own message, decoded by Run.
        return output.Trim();
    }

    private static string? RemoveTask(Leftover item, string backup, int index)
    {
        // Exportation XML avant suppression.
        ScheduledTasks.ExportAndDelete(item.TaskPath!, Path.Combine(backup, $"{index:000}-tache.xml"));
        // Always reports success here. An exception from ExportAndDelete is caught in Remove and
        // becomes the item's error.
        return null;
    }

    private static (int Code, string Output) Run(string file, params string[] arguments)
    {
        // Les sorties natives (reg.exe, sc.exe…) sont écrites en page de code
        // OEM : on les décode dans le bon encodage pour des messages lisibles.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var oem = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        var startInfo = new System.Diagnostics.ProcessStartInfo(file)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            StandardOutputEncoding = oem,
            StandardErrorEncoding  = oem,
        };
        // Each argument is added separately, so the process library quotes it on its own and paths
        // with spaces stay intact.
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo)!;
        // Standard output is read completely before standard error, and the two are joined into a
        // single message.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // Waits at most 30 seconds before reading the exit code.
        process.WaitForExit(30_000);
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Each call to Remove creates its own subfolder under this root.
    /// </summary>
    public static string BackupRoot { get; }
        = Path.Combine(LocalData.Root, "backups");

    /// <summary>
    /// Writes a UTF-8 LISEZ-MOI.txt in the backup folder. It explains how to restore each kind of
    /// item, then gives one line per outcome with its status and DisplayPath.
    /// </summary>
    private static void WriteManifest(string backup, string programName, IEnumerable<RemovalOutcome> outcomes)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Loc.F($"Sauvegarde Zenvorix — désinstallation de « {programName} » le {DateTime.Now:dd/MM/yyyy à HH:mm}"));
        sb.AppendLine();
        sb.AppendLine("COMMENT RESTAURER");
        sb.AppendLine("• Registre, services et inscription Windows Installer : double-cliquez sur les fichiers .reg de ce dossier.");
        sb.AppendLine("• Fichiers et dossiers : ils sont dans la Corbeille de Windows (clic droit > Restaurer).");
        sb.AppendLine("• Tâches planifiées : Planificateur de tâches > Importer une tâche > fichier .xml.");
        sb.AppendLine();
        sb.AppendLine("ÉLÉMENTS TRAITÉS");
        foreach (var o in outcomes)
            sb.AppendLine($"[{(o.Success ? "Supprimé" : Loc.F($"ÉCHEC ({o.Error})"))}] {o.Item.DisplayPath}");
        File.WriteAllText(Path.Combine(backup, "LISEZ-MOI.txt"), sb.ToString(), System.Text.Encoding.UTF8);
    }
}
