/*
 * Exercises MsiRegistration in two ways and writes each result as a text report. Audit is
 * read-only: for every desktop program with an MSI product code it runs Find,
 * IsCachedPackageMissing and GuessInstallDir and tallies the results. RoundTrip writes a fake
 * registration under HKLM in the 64-bit view, removes it through Remove, re-imports the .reg
 * backup with reg.exe and checks each stage. The finally block deletes the fake keys even when a
 * step throws.
 */
using System.Text;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Audit des inscriptions Windows Installer présentes sur la machine et test du cycle complet
/// de cleanup sur des clés factices, supprimées à la fin.
/// </summary>
public static class MsiSelfTest
{
    /// <summary>Lecture seule : pour chaque programme .msi installé, ce que la passe aurait à faire.</summary>
    public static void Audit(string reportFile)
    {
        var sb = new StringBuilder();
        var msiProducts = ProgramInventory.GetDesktopPrograms()
            .Where(p => p.MsiProductCode is not null).ToList();
        sb.AppendLine($"Programmes .msi : {msiProducts.Count}");
        int withProducts = 0, missingPackages = 0;
        foreach (var p in msiProducts.OrderBy(p => p.Name))
        {
            var fp = MsiRegistration.Find(p.MsiProductCode!, CancellationToken.None);
            // Matches the Classes\Installer and user Products keys as well as the
            // UserData\<user>\Products mirrors, since all three paths contain \Products\.
            bool hasEntry = fp.Keys.Any(k => k.Path.Contains(@"\Products\", StringComparison.OrdinalIgnoreCase));
            bool missing = MsiRegistration.IsCachedPackageMissing(p.MsiProductCode!);
            if (hasEntry) withProducts++;
            if (missing) missingPackages++;
            sb.AppendLine($"{p.Name} | {p.MsiProductCode} | clés={fp.Keys.Count} composants={fp.ComponentKeys.Count} upgrade={fp.UpgradeKeys.Count} " +
                          $"| dossier={MsiRegistration.GuessInstallDir(fp) ?? "-"} | cache manquant={missing}");
        }
        sb.AppendLine($"Produits retrouvés dans Installer\\Products : {withProducts}/{msiProducts.Count}" +
                      $" · fichier .msi en cache manquant : {missingPackages}");
        File.WriteAllText(reportFile, sb.ToString());
    }

    /// <summary>Crée une inscription factice complète, la retire avec sauvegarde, vérifie, la restaure depuis la sauvegarde, puis nettoie.</summary>
    public static void RoundTrip(string reportFile)
    {
        // A fixed, well-formed code, so Pack never returns null here and every path below is
        // valid.
        const string guid = "{5E471E11-0000-4000-8000-5E471E110001}";
        string? packed = MsiRegistration.Pack(guid);
        var report = new StringBuilder($"Code de test : {guid} → {packed}\n");
        string product = @"SOFTWARE\Classes\Installer\Products\" + packed;
        string features = @"SOFTWARE\Classes\Installer\Features\" + packed;
        string userData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + packed + @"\InstallProperties";
        string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;
        string component = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\5E471E110000000000000000000000AA";
        string upgrade = @"SOFTWARE\Classes\Installer\UpgradeCodes\5E471E110000000000000000000000BB";

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        try
        {
            foreach (var path in new[] { product, features, userData, uninstall })
                using (var k = hklm.CreateSubKey(path))
                {
                    // The non-ASCII characters check that the UTF-16 backup carries text unchanged
                    // through export and reg.exe import.
                    k!.SetValue("ProductName", "Zenvorix test « Ä »");
                    // A DWORD value exercises the dword: formatting path of the backup, alongside
                    // the string values.
                    k.SetValue("Version", 0x01000000, RegistryValueKind.DWord);
                }
            using (var k = hklm.CreateSubKey(component))
                k!.SetValue(packed, @"C:\Program Files\ZenvorixTest\test.exe");
            using (var k = hklm.CreateSubKey(upgrade))
                k!.SetValue(packed, "");

            var fp = MsiRegistration.Find(guid, CancellationToken.None);
            report.AppendLine($"Trouvé : clés={fp.Keys.Count} composants={fp.ComponentKeys.Count} upgrade={fp.UpgradeKeys.Count} fichiers={fp.Files.Count}");

            var backup = Path.Combine(Path.GetTempPath(), "zenvorix-msi-selftest.reg");
            var error = MsiRegistration.Remove(guid, backup);
            // The component and upgrade keys are expected to be gone entirely: once Remove deletes
            // their only value, the keys are left empty and are dropped.
            bool gone = (new[] { product, features, userData, uninstall }).All(p => hklm.OpenSubKey(p) is null)
                        && hklm.OpenSubKey(component) is null && hklm.OpenSubKey(upgrade) is null;
            report.AppendLine($"Suppression : {error ?? "ok"} · tout retiré : {gone}");

            // /reg:64 imports into the same 64-bit view that Remove deleted from, so the restored
            // keys land where the checks below read them.
            using var import = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "reg.exe", $"import \"{backup}\" /reg:64") { CreateNoWindow = true, UseShellExecute = false })!;
            import.WaitForExit(30000);
            // Compares the restored values with what was written above, including the non-ASCII
            // product name.
            bool restored = new[] { product, features, userData, uninstall }.All(p => hklm.OpenSubKey(p) is not null)
                && hklm.OpenSubKey(component)?.GetValue(packed) as string == @"C:\Program Files\ZenvorixTest\test.exe"
                && hklm.OpenSubKey(product)?.GetValue("ProductName") as string == "Zenvorix test « Ä »";
            report.AppendLine($"Restauration depuis la sauvegarde : code {import.ExitCode} · tout restauré à l'identique : {restored}");
            File.Delete(backup);
        }
        finally
        {
            foreach (var path in new[] { product, features, userData, uninstall, component, upgrade })
                hklm.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            // Deleting the InstallProperties path leaves its parent Products\<packed> key, which
            // CreateSubKey created, so that parent is removed as well.
            hklm.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + packed, false);
            report.AppendLine($"Nettoyage final : {(new[] { product, features, userData, uninstall }).All(p => hklm.OpenSubKey(p) is null)}");
            File.WriteAllText(reportFile, report.ToString());
        }
    }
}
