using Zenvorix.Services.Uninstall;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Zenvorix.Services.Security;

/// <summary>Tests d'action du mode de vérification : reproduit chaque opération sur un
/// produit factice, l'exécute pour de vrai, puis <b>vérifie le résultat</b>.</summary>
public static partial class SecurityAudit
{
    /// <summary>Crée un faux reste du registre, le détecte, le supprime via
    /// <see cref="LeftoverRemover"/> (donc avec sauvegarde), vérifie qu'il a disparu,
    /// puis restaure la sauvegarde pour montrer qu'elle est exploitable.</summary>
    public static void SelfTestRegistry(string outputFile)
    {
        var sb = new StringBuilder();
        const string appPathsKey = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";
        const string FakeProductId = "zenvorix-test-fantome";

        // On travaille sous HKCU : mêmes API que HKLM, sans risque pour le système.
        var hive = Registry.CurrentUser;

        // 1) Crée un reste évident : une entrée App Paths pointant vers un .exe inexistant
        //    dans un dossier qui n'existe pas.
        using (var k = hive.CreateSubKey(appPathsKey + "\\" + FakeProductId + ".exe"))
            k!.SetValue("", @"C:\ZenvorixTestInexistant\fantome.exe");

        // Une association Applications\<exe> dont la cible a disparu.
        using (var k = hive.CreateSubKey(@"Software\Classes\Applications\" + FakeProductId + ".exe\\shell\\open\\command"))
            k!.SetValue("", "\"C:\\ZenvorixTestInexistant\\fantome.exe\" \"%1\"");

        // 2) Le scanner doit le voir.
        var all = RegistryLeftoverScanner.Scan();
        // Only entries whose key path contains the fake product id count as found. This keeps real
        // leftovers on the machine out of the expected total of 2.
        var found = all.Where(l => l.KeyPath?.Contains(FakeProductId, StringComparison.OrdinalIgnoreCase) == true).ToList();
        sb.AppendLine($"Restes détectés (test) : {found.Count} / 2 — sur {all.Count} au total");
        foreach (var f in found) sb.AppendLine($"  [{f.Confidence}] {f.DisplayPath}");

        // 3) Suppression via le nettoyeur réel (avec sauvegarde).
        var report = LeftoverRemover.Remove("Test registre", found);
        sb.AppendLine($"Suppression : {report.Succeeded} réussie(s), {report.Failed} échec(s)");

        // 4) Vérifie que la clé a disparu.
        var appPathsStillThere = hive.OpenSubKey(appPathsKey + "\\" + FakeProductId + ".exe") != null;
        // The check targets the Applications\<exe> root key, not the command subkey that was
        // created. The whole tree must be gone for this to read False.
        var openWithStillThere = hive.OpenSubKey(@"Software\Classes\Applications\" + FakeProductId + ".exe") != null;
        sb.AppendLine($"App Paths encore présent : {appPathsStillThere} · Ouvrir avec encore présent : {openWithStillThere}");

        // 5) Restaure la sauvegarde : preuve qu'elle contient bien de quoi revenir.
        foreach (var reg in Directory.EnumerateFiles(report.BackupFolder, "*.reg"))
        {
            // Each .reg file is imported separately, with a 15-second limit per import, before
            // presence is checked again.
            Process.Start(new ProcessStartInfo("reg.exe", $"import \"{reg}\"")
            { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit(15000);
        }
        sb.AppendLine($"Après restauration .reg : App Paths {(hive.OpenSubKey(appPathsKey + "\\" + FakeProductId + ".exe") != null ? "restauré" : "ABSENT")} · Ouvrir avec {(hive.OpenSubKey(@"Software\Classes\Applications\" + FakeProductId + ".exe") != null ? "restauré" : "ABSENT")}");

        // 6) Nettoie le faux reste restauré.
        hive.DeleteSubKeyTree(appPathsKey + "\\" + FakeProductId + ".exe", throwOnMissingSubKey: false);
        // After the restore both keys exist again and are deleted here. A missing key is
        // tolerated, so a restore that did not work does not throw.
        hive.DeleteSubKeyTree(@"Software\Classes\Applications\" + FakeProductId + ".exe", throwOnMissingSubKey: false);

        // The backup folder is removed only after its .reg files have been imported, since the
        // restore reads them.
        Directory.Delete(report.BackupFolder, recursive: true);
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>Crée une tâche, un démarrage et un service pointant vers un chemin
    /// <b>inexistant</b> (et des cibles sûres : aucun n'est exécuté), vérifie qu'ils sont
    /// bien détectés comme orphelins, puis les supprime pour de vrai via
    /// <see cref="OrphanCleaner"/> avec sauvegarde.</summary>
    public static void SelfTestOrphans(string outputFile)
    {
        const string missing = @"C:\Program Files\ZenvorixTestInexistant\fantome.exe";
        const string task = "ZenvorixTestOrpheline";
        const string runName = "ZenvorixTestOrpheline";
        const string service = "ZenvorixTestOrphelineService";

        var sb = new StringBuilder();

        // 1) Trois entrées orphelines de test, chacune pointant vers un chemin absent.
        //    Aucune n'est exécutée : la tâche ne se lance qu'à l'ouverture de session,
        //    le service est en démarrage manuel.
        Run("schtasks.exe", $"/Create /TN \"{task}\" /TR \"\\\"{missing}\\\"\" /SC ONLOGON /F");
        // The Run key is opened writable and assumed to exist, so a missing key fails here with a
        // null dereference.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true)!)
            run.SetValue(runName, "\"" + missing + "\" --tray");
        // Demand start means the service never starts on its own. The path in binPath is wrapped
        // in escaped quotes because it contains spaces.
        Run("sc.exe", $"create {service} binPath= \"\\\"{missing}\\\"\" start= demand");
        // On verrouille le service (aucun droit de suppression) pour reproduire le cas
        // des services protégés : sc delete doit recevoir Accès refusé (5).
        Run("sc.exe", $"sdset {service} D:(A;;CCLCSWRPWPDTLOCRRCWDWO;;;BA)(A;;CCLCSWRPWPDTLOCRRCWDWO;;;SY)");
        // 5 is the Access denied exit code. True means the locked descriptor blocks a normal
        // delete.
        sb.AppendLine($"Suppression classique du faux service refusée : {Run("sc.exe", $"delete {service}") == 5}");

        // 2) Le scanner doit tous les voir comme orphelins.
        var found = TrustScanner.Scan().Findings
            .Where(f => f.IsOrphan && (f.Title.Contains(task) || f.Title == runName))
            .ToList();
        // Three are expected: the task, the Run value and the service. Scheduled-task titles are
        // matched by substring, and the Run value by its exact name.
        sb.AppendLine($"Orphelines détectées (test) : {found.Count} / 3");
        foreach (var f in found) sb.AppendLine($"  {f.Category} | {f.Title} | cible={f.Target}");

        // 3) Suppression via le nettoyeur réel (avec sauvegarde).
        var report = OrphanCleaner.Clean(found);
        sb.AppendLine($"Nettoyage : {report.Succeeded} réussi(s), {report.Failed} échec(s)");
        foreach (var o in report.Outcomes)
            sb.AppendLine($"  {(o.Success ? "OK" : "ÉCHEC")} {o.Item.DisplayPath} {o.Error}");

        // 4) Vérifie que tout a disparu.
        bool taskGone = Run("schtasks.exe", $"/Query /TN \"{task}\"") != 0;
        using (var runCheck = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            bool runGone = runCheck?.GetValue(runName) == null;
            sb.AppendLine($"Tâche encore présente : {!taskGone} · Démarrage encore présent : {!runGone}");
        }
        // The service key under HKLM is checked directly to see whether the cleaner removed a
        // service whose rights were locked.
        using (var svcCheck = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
            sb.AppendLine($"Service protégé encore inscrit : {svcCheck != null}");

        // This descriptor grants delete rights (SD) to administrators again, so that the delete
        // below can remove the test service.
        Run("sc.exe", $"sdset {service} D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPDTLOCRRC;;;SY)");
        Run("sc.exe", $"delete {service}");
        // The registry key is removed as well, in case sc delete only marked the service for
        // deletion.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + service, throwOnMissingSubKey: false);
        // Preuve que la sauvegarde contient bien de quoi revenir.
        sb.AppendLine($"Sauvegarde : {report.BackupFolder}");
        foreach (var f in Directory.EnumerateFiles(report.BackupFolder))
            sb.AppendLine($"  {Path.GetFileName(f)}");
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }

    private static int Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // The 30-second wait limits how long a stuck tool can hold up the test. The exit code is
        // read right after it.
        p.WaitForExit(30000);
        return p.ExitCode;
    }
}
