using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Zenvorix.Services.Tools;

namespace Zenvorix.Services.Security;

/// <summary>
/// État de la protection de Windows : antivirus inscrits au Centre de sécurité, Microsoft
/// Defender (état, analyses, définitions, menaces), pare-feu et contrôle de compte.
/// Lectures par WMI (root\SecurityCenter2 et root\Microsoft\Windows\Defender) et par le registre ;
/// les actions passent par MpCmdRun et netsh, comme depuis la Sécurité Windows.
/// </summary>
public static class SecurityService
{
    private const string SecurityCenterScope = @"root\SecurityCenter2";
    private const string DefenderScope = @"root\Microsoft\Windows\Defender";
    private const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string FirewallKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
    private const string FirewallPolicyKey = @"SOFTWARE\Policies\Microsoft\WindowsFirewall\";

    // Identifiant fixe de Microsoft Defender dans le Centre de sécurité.
    private const string DefenderGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}";

    /// <summary>Profils du pare-feu : clé locale, clé de stratégie de groupe et nom affiché.</summary>
    private static readonly (string Local, string Policy, string Label)[] FirewallProfiles =
    {
        ("DomainProfile", "DomainProfile", "domaine"),
        ("StandardProfile", "PrivateProfile", "réseaux privés"),
        ("PublicProfile", "PublicProfile", "réseaux publics"),
    };

    /// <summary>
    /// Antivirus inscrits au Centre de sécurité. Un produit dont le programme a disparu est
    /// une trace d'antivirus désinstallé : marqué Orphaned et jamais compté comme actif.
    /// </summary>
    public static IReadOnlyList<AntivirusProduct> GetAntivirusProducts()
        => ReadSecurityCenter("AntiVirusProduct")
            .Select(entry =>
            {
                var orphaned = IsExeGone(entry.ProductExe);
                return new AntivirusProduct(
                    entry.Name,
                    !orphaned && IsOn(entry.State),
                    IsUpToDate(entry.State),
                    entry.InstanceGuid.Equals(DefenderGuid, StringComparison.OrdinalIgnoreCase)
                        || entry.ProductExe.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase),
                    orphaned);
            })
            .ToList();

    /// <summary>
    /// État de Microsoft Defender. Available est faux quand Defender est arrêté ou en mode
    /// passif (un autre antivirus protège le PC) : ses analyses ne sont alors pas proposées.
    /// </summary>
    public static DefenderStatus GetDefenderStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(DefenderScope, "SELECT * FROM MSFT_MpComputerStatus");
            using var results = searcher.Get();
            var status = results.Cast<ManagementBaseObject>().FirstOrDefault();
            if (status is null)
            {
                return new DefenderStatus(false, "", false, "", null, null, null);
            }

            // Les versions de Windows sans AMRunningMode ne connaissent que le mode normal.
            var mode = Value(status, "AMRunningMode") as string ?? "Normal";
            var available = Value(status, "AntivirusEnabled") is true
                            && mode.Equals("Normal", StringComparison.OrdinalIgnoreCase);
            return new DefenderStatus(
                available,
                mode,
                Value(status, "RealTimeProtectionEnabled") is true,
                Value(status, "AntivirusSignatureVersion") as string ?? "",
                Date(Value(status, "AntivirusSignatureLastUpdated")),
                Date(Value(status, "QuickScanEndTime")),
                Date(Value(status, "FullScanEndTime")));
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Defender désinstallé ou remplacé : son espace WMI n'existe plus.
            AppLog.Error("État de Microsoft Defender", ex);
            return new DefenderStatus(false, "", false, "", null, null, null);
        }
    }

    /// <summary>Les points de contrôle de Windows, du plus important au moins important.</summary>
    public static IReadOnlyList<SecurityCheck> GetChecks(IReadOnlyList<AntivirusProduct> antivirus)
        => [AntivirusCheck(antivirus), FirewallCheck(), UacCheck()];

    private static SecurityCheck AntivirusCheck(IReadOnlyList<AntivirusProduct> antivirus)
    {
        var active = antivirus.Where(a => a.Enabled).ToList();
        if (active.Count == 0)
        {
            return new SecurityCheck("Antivirus",
                "Aucun antivirus actif : votre PC n'est pas protégé contre les logiciels malveillants.", CheckLevel.Danger);
        }

        var outdated = active.Where(a => !a.UpToDate).Select(a => a.Name).ToList();
        return outdated.Count > 0
            ? new SecurityCheck("Antivirus",
                Loc.F($"Définitions de virus obsolètes pour {string.Join(" et ", outdated)} : les menaces récentes peuvent passer inaperçues."), CheckLevel.Warning)
            : new SecurityCheck("Antivirus",
                Loc.F($"Protection en temps réel active et à jour ({string.Join(", ", active.Select(a => a.Name))})."), CheckLevel.Good);
    }

    private static SecurityCheck FirewallCheck()
    {
        var off = FirewallProfiles.Where(p => !IsFirewallProfileOn(p.Local, p.Policy)).ToList();
        if (off.Count == 0)
        {
            return new SecurityCheck("Pare-feu", "Le pare-feu Windows protège tous vos réseaux.", CheckLevel.Good);
        }

        // Un pare-feu tiers inscrit au Centre de sécurité remplace celui de Windows.
        var other = ReadSecurityCenter("FirewallProduct").FirstOrDefault(f => IsOn(f.State) && !IsExeGone(f.ProductExe));
        if (other is not null)
        {
            return new SecurityCheck("Pare-feu", Loc.F($"Vos réseaux sont protégés par {other.Name}."), CheckLevel.Good);
        }

        // Le profil public (Wi-Fi d'hôtel, de gare…) est le plus exposé : son absence est un danger.
        return new SecurityCheck("Pare-feu",
            Loc.F($"Le pare-feu Windows est désactivé pour : {string.Join(", ", off.Select(p => Loc.T(p.Label)))}."),
            off.Any(p => p.Local == "PublicProfile") ? CheckLevel.Danger : CheckLevel.Warning,
            CheckFix.EnableFirewall);
    }

    private static bool IsFirewallProfileOn(string profile, string policyProfile)
    {
        // Une stratégie de groupe l'emporte sur le réglage local.
        if (ReadDword(FirewallPolicyKey + policyProfile, "EnableFirewall") is { } policy)
        {
            return policy != 0;
        }

        return ReadDword(FirewallKey + profile, "EnableFirewall") is not 0;
    }

    private static SecurityCheck UacCheck()
    {
        const string title = "Contrôle de compte d'utilisateur (UAC)";
        if (ReadDword(UacKey, "EnableLUA") is 0)
        {
            return new SecurityCheck(title,
                "Désactivé : n'importe quel programme peut modifier le système sans votre accord.", CheckLevel.Danger, CheckFix.EnableUac);
        }

        // 0 : élévation sans aucune demande, l'UAC ne protège plus rien pour un administrateur.
        return ReadDword(UacKey, "ConsentPromptBehaviorAdmin") is 0
            ? new SecurityCheck(title,
                "Réglé au minimum : les programmes obtiennent les droits administrateur sans vous le demander.", CheckLevel.Warning, CheckFix.EnableUac)
            : new SecurityCheck(title,
                "Actif : Windows demande votre accord avant qu'un programme modifie le système.", CheckLevel.Good);
    }

    /// <summary>Menaces détectées par Microsoft Defender, les plus récentes d'abord.</summary>
    public static IReadOnlyList<ThreatRecord> GetThreatHistory()
    {
        try
        {
            var threats = new Dictionary<long, (string Name, string Severity)>();
            using (var searcher = new ManagementObjectSearcher(DefenderScope, "SELECT ThreatID, ThreatName, SeverityID FROM MSFT_MpThreat"))
            using (var results = searcher.Get())
            {
                foreach (var threat in results.Cast<ManagementBaseObject>())
                {
                    threats[Convert.ToInt64(threat["ThreatID"])] = (
                        threat["ThreatName"] as string ?? Loc.T("Menace inconnue"),
                        Convert.ToInt32(threat["SeverityID"] ?? 0) switch
                        {
                            1 => "Faible",
                            2 => "Moyenne",
                            4 => "Élevée",
                            5 => "Grave",
                            _ => "Inconnue",
                        });
                }
            }

            var records = new List<ThreatRecord>();
            using (var searcher = new ManagementObjectSearcher(DefenderScope,
                       "SELECT ThreatID, InitialDetectionTime, Resources, ThreatStatusID FROM MSFT_MpThreatDetection"))
            using (var results = searcher.Get())
            {
                foreach (var detection in results.Cast<ManagementBaseObject>())
                {
                    var (name, severity) = threats.TryGetValue(Convert.ToInt64(detection["ThreatID"]), out var known)
                        ? known
                        : (Loc.T("Menace inconnue"), "Inconnue");
                    // Ressource du type « file:_C:\chemin » : on garde ce qui suit le préfixe.
                    var resource = (detection["Resources"] as string[])?.FirstOrDefault() ?? "";
                    var prefix = resource.IndexOf(":_", StringComparison.Ordinal);
                    // 2 nettoyée, 3 en quarantaine, 4 supprimée, 5 autorisée, 6 bloquée ; le reste
                    // (1 détectée, 102 et suivants : échecs) demande une action.
                    var status = Convert.ToInt32(detection["ThreatStatusID"] ?? 0);
                    records.Add(new ThreatRecord(
                        name,
                        severity,
                        Date(detection["InitialDetectionTime"]),
                        prefix >= 0 ? resource[(prefix + 2)..] : resource,
                        status is >= 2 and <= 6));
                }
            }

            return records.OrderByDescending(r => r.Detected).ToList();
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            AppLog.Error("Historique des menaces", ex);
            return [];
        }
    }

    /// <summary>
    /// Analyse par MpCmdRun ; l'annulation arrête l'analyse et lève OperationCanceledException.
    /// </summary>
    public static async Task<ScanResult> ScanAsync(ScanType type, string? folder, CancellationToken ct)
    {
        TestSafety.Guard("SecurityService.ScanAsync");
        if (MpCmdRun() is not { } tool)
        {
            return new ScanResult(false, false, "Microsoft Defender est introuvable sur ce PC.");
        }

        // Les valeurs de ScanType sont celles de l'option -ScanType de MpCmdRun. Une racine
        // « C:\ » finirait par \" entre guillemets : « C:\. » désigne le même dossier.
        var arguments = $"-Scan -ScanType {(int)type}";
        if (type == ScanType.Folder && folder is not null)
        {
            arguments += $" -File \"{(folder.EndsWith('\\') ? folder + "." : folder)}\"";
        }

        ToolOutput output;
        try
        {
            output = await ToolRunner.RunAsync(tool, arguments, null, null, ct);
        }
        catch (OperationCanceledException)
        {
            // Arrêter MpCmdRun ne suffit pas : le moteur de Defender poursuivrait l'analyse.
            await ToolRunner.RunAsync(tool, "-Scan -Cancel", null, null);
            throw;
        }

        // MpCmdRun rend 0 sans menace et 2 quand des menaces ont été trouvées (et traitées).
        return output.ExitCode switch
        {
            0 => new ScanResult(true, false, "Aucune menace détectée."),
            2 => new ScanResult(true, true, "Des menaces ont été détectées et traitées par Microsoft Defender : consultez l'historique des menaces."),
            _ => new ScanResult(false, false,
                Loc.F($"L'analyse n'a pas pu aboutir (code {output.ExitCode}). {ToolRunner.LastLine(output.Text)}").Trim()),
        };
    }

    /// <summary>Télécharge les dernières définitions de Microsoft Defender ; vrai en cas de succès.</summary>
    public static async Task<bool> UpdateSignaturesAsync()
    {
        TestSafety.Guard("SecurityService.UpdateSignaturesAsync");
        if (MpCmdRun() is not { } tool)
        {
            return false;
        }

        var output = await ToolRunner.RunAsync(tool, "-SignatureUpdate", null, null);
        return output.ExitCode == 0;
    }

    /// <summary>Remet le contrôle de compte aux réglages par défaut de Windows (redémarrage nécessaire).</summary>
    public static bool EnableUac()
    {
        TestSafety.Guard("SecurityService.EnableUac");
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UacKey, writable: true);
            if (key is null)
            {
                return false;
            }

            key.SetValue("EnableLUA", 1, RegistryValueKind.DWord);
            key.SetValue("ConsentPromptBehaviorAdmin", 5, RegistryValueKind.DWord);
            key.SetValue("PromptOnSecureDesktop", 1, RegistryValueKind.DWord);
            AppLog.Info("Contrôle de compte d'utilisateur remis aux réglages par défaut de Windows.");
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            AppLog.Error("Réactivation du contrôle de compte", ex);
            return false;
        }
    }

    /// <summary>Active le pare-feu Windows pour tous les profils (domaine, privé et public).</summary>
    public static bool EnableFirewall()
    {
        TestSafety.Guard("SecurityService.EnableFirewall");
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        // Appelée hors du fil de l'interface (Task.Run) : l'attente ne bloque rien.
        var output = ToolRunner.RunAsync(netsh, "advfirewall set allprofiles state on", null, null).GetAwaiter().GetResult();
        return output.ExitCode == 0;
    }

    /// <summary>
    /// Retire du Centre de sécurité l'inscription d'un produit désinstallé. Null si c'est fait,
    /// sinon le texte de l'erreur.
    /// </summary>
    public static string? ForgetSecurityCenterEntry(SecurityCenterEntry entry)
    {
        TestSafety.Guard("SecurityService.ForgetSecurityCenterEntry");
        var removed = false;
        try
        {
            using var instance = new ManagementObject(SecurityCenterScope,
                $"{entry.ClassName}.instanceGuid=\"{entry.InstanceGuid}\"", null);
            instance.Delete();
            removed = true;
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
        {
            // Déjà absente de WMI : reste peut-être la clé du registre.
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return Loc.F($"Le Centre de sécurité refuse de retirer « {entry.Name} » : {ex.Message}");
        }

        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            machine.DeleteSubKeyTree(entry.RegistryKeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Le service du Centre de sécurité protège sa clé ; retirée par WMI, l'entrée n'est
            // plus affichée et il efface la clé lui-même.
            if (!removed)
            {
                return Loc.F($"Clé du Centre de sécurité inaccessible : {ex.Message}");
            }
        }

        AppLog.Info($"Centre de sécurité : « {entry.Name} » ({entry.ClassName}) retiré.");
        return null;
    }

    /// <summary>Les inscriptions brutes d'une classe du Centre de sécurité ; vide si elle est illisible.</summary>
    private static List<SecurityCenterEntry> ReadSecurityCenter(string className)
    {
        var entries = new List<SecurityCenterEntry>();
        try
        {
            using var searcher = new ManagementObjectSearcher(SecurityCenterScope,
                $"SELECT displayName, instanceGuid, pathToSignedProductExe, productState FROM {className}");
            using var results = searcher.Get();
            foreach (var product in results.Cast<ManagementBaseObject>())
            {
                entries.Add(new SecurityCenterEntry(
                    className,
                    product["displayName"] as string ?? "",
                    product["instanceGuid"] as string ?? "",
                    product["pathToSignedProductExe"] as string ?? "",
                    Convert.ToUInt32(product["productState"] ?? 0u)));
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Windows Server n'a pas de Centre de sécurité.
            AppLog.Error(Loc.F($"Centre de sécurité ({className})"), ex);
        }

        return entries;
    }

    /// <summary>productState, bits 12 à 15 : 1 = protection active (0 arrêtée, 2 en pause, 3 expirée).</summary>
    internal static bool IsOn(uint state) => ((state >> 12) & 0xF) == 1;

    /// <summary>productState, bits 4 à 7 : 0 = définitions à jour, 1 = obsolètes.</summary>
    internal static bool IsUpToDate(uint state) => ((state >> 4) & 0xF) == 0;

    /// <summary>Vrai quand le programme inscrit est un chemin de fichier qui n'existe plus.</summary>
    private static bool IsExeGone(string exe)
    {
        var path = Environment.ExpandEnvironmentVariables(exe.Trim('"'));
        return path.Length > 0 && Path.IsPathRooted(path) && !File.Exists(path);
    }

    /// <summary>MpCmdRun de la plateforme de Defender la plus récente, sinon celui de Program Files.</summary>
    private static string? MpCmdRun()
    {
        var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Windows Defender", "Platform");
        try
        {
            var latest = Directory.Exists(platform)
                ? Directory.EnumerateDirectories(platform)
                    .Select(d => Path.Combine(d, "MpCmdRun.exe"))
                    .Where(File.Exists)
                    .OrderByDescending(p => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(p)!).Split('-')[0], out var v) ? v : new Version())
                    .FirstOrDefault()
                : null;
            if (latest is not null)
            {
                return latest;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        var mpCmdRun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        return File.Exists(mpCmdRun) ? mpCmdRun : null;
    }

    private static int? ReadDword(string keyPath, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>Propriété absente de la classe (ancienne version de Windows) : null.</summary>
    private static object? Value(ManagementBaseObject item, string name)
    {
        try
        {
            return item[name];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>Date WMI ; null si absente ou « jamais » (1601).</summary>
    private static DateTime? Date(object? value)
    {
        if (value is not string { Length: > 0 } text)
        {
            return null;
        }

        try
        {
            var date = ManagementDateTimeConverter.ToDateTime(text);
            return date.Year < 2000 ? null : date;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
