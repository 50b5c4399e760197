using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Zenvorix.Helpers;
using Zenvorix.Services.Uninstall;
using Microsoft.Win32;

namespace Zenvorix.Services.Tools;

/// <summary>
/// Les outils Windows officiels, présentés en clair.
///
/// Tout passe par les exécutables du système (DISM, SFC, CHKDSK, fsutil…) :
/// ce sont des outils Microsoft, signés, utilisés par tous les dépanneurs à
/// la place d'utilitaires tiers de nettoyage.
/// </summary>
public static class ToolsService
{
    /// <summary>
    /// Tools are resolved from the system directory by full path, so a same-named executable
    /// earlier in PATH or in the working directory is never the one launched.
    /// </summary>
    static readonly string System32 = Environment.SystemDirectory;
    static string Tool(string exe) => Path.Combine(System32, exe);

    /// <summary>
    /// Répare le « magasin de composants » Windows (WinSxS). C'est par là que
    /// tout passe : sans un magasin sain, les autres outils ne servent à rien.
    /// </summary>
    public static async Task<ToolResult> RepairWindowsImageAsync(
        IProgress<double> percent, IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.RepairWindowsImageAsync");
        // /English keeps DISM's console text in English whatever the display language, so LastLine
        // shows stable wording.
        var output = await ToolRunner.RunAsync(Tool("dism.exe"),
            "/Online /Cleanup-Image /RestoreHealth /English", percent, status);

        // DISM's exit code is the HRESULT, so failure codes arrive as negative ints; unchecked
        // casts let the hexadecimal constants match them.
        return output.ExitCode switch
        {
            0 => new ToolResult(ToolSeverity.Success, "Image de Windows saine",
                "Aucune corruption ne subsiste dans les composants de Windows. "
                + "Vous pouvez maintenant lancer « Réparer les fichiers système » "
                + "si un problème persiste.", ToolFollowUp.None),
            unchecked((int)0x800f081f) or unchecked((int)0x800f0906) or unchecked((int)0x800f0907)
                => new ToolResult(ToolSeverity.Error, "Fichiers de réparation introuvables",
                    "Windows n'a pas pu télécharger les fichiers nécessaires depuis Windows "
                    + "Update. Vérifiez votre connexion Internet et que Windows Update n'est "
                    + "pas bloqué, puis réessayez.", ToolFollowUp.None),
            unchecked((int)0x800f0915) => new ToolResult(ToolSeverity.Success,
                "Rien à réparer",
                "Le magasin de composants ne contenait aucune corruption réparable.",
                ToolFollowUp.None),
            _ => new ToolResult(ToolSeverity.Error, "Réparation impossible",
                Loc.F($"L'outil de réparation s'est arrêté (code 0x{output.ExitCode:X8}). {ToolRunner.LastLine(output.Text)}"),
                ToolFollowUp.None),
        };
    }

    /// <summary>
    /// Réparation des fichiers de Windows par son propre outil officiel.
    /// </summary>
    public static async Task<ToolResult> RepairSystemFilesAsync(
        IProgress<double> percent, IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.RepairSystemFilesAsync");
        var output = await ToolRunner.RunAsync(Tool("sfc.exe"), "/scannow", percent, status);
        // SFC has no meaningful exit code here, so the verdict is read from its text; lowering the
        // case lets both French and English phrasings match.
        var text = output.Text.ToLowerInvariant();

        if (text.Contains("aucune violation") || text.Contains("did not find any integrity violations"))
            return new ToolResult(ToolSeverity.Success, "Fichiers système intacts",
                "Aucun fichier de Windows n'est endommagé.", ToolFollowUp.None);

        // Order matters: "unable to fix" output can also mention repaired files, so the
        // partial-failure check must run before the success-with-repair check.
        if (text.Contains("n'a pas pu") || text.Contains("unable to fix")
            || text.Contains("impossible de réparer"))
            return new ToolResult(ToolSeverity.Warning, "Certains fichiers n'ont pas pu être réparés",
                "Lancez d'abord « Réparer l'image de Windows », puis relancez cette vérification : "
                + "elle aura alors les bons fichiers pour réparer.", ToolFollowUp.None);

        if (text.Contains("les a réparés") || text.Contains("successfully repaired")
            || text.Contains("réparés avec succès"))
            return new ToolResult(ToolSeverity.Success, "Fichiers réparés",
                "Des fichiers de Windows étaient endommagés et ont été réparés. "
                + "Redémarrez le PC pour terminer.", ToolFollowUp.Restart);

        // Checked last because "restart" also appears in the repaired-files message, which the
        // previous branch has already claimed.
        if (text.Contains("redémarr") || text.Contains("restart") || text.Contains("pending"))
            return new ToolResult(ToolSeverity.Warning, "Redémarrage nécessaire",
                "Une réparation ou une mise à jour de Windows attend un redémarrage. "
                + "Redémarrez, puis relancez la vérification.", ToolFollowUp.Restart);

        // No known phrase matched, so the scan is treated as interrupted and the tool's last line
        // is shown as-is.
        return new ToolResult(ToolSeverity.Error, "Vérification interrompue",
            ToolRunner.LastLine(output.Text), ToolFollowUp.None);
    }

    /// <summary>
    /// Vérification en ligne du système de fichiers. On passe par CHKDSK
    /// /scan (analyse en ligne, sans démontage du disque).
    /// </summary>
    public static async Task<ToolResult> CheckDiskAsync(
        string letter, IProgress<double> percent, IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.CheckDiskAsync");
        var output = await ToolRunner.RunAsync(Tool("chkdsk.exe"), $"{letter} /scan", percent, status);

        // CHKDSK /scan returns 0 for clean, 1 for errors fixed online and 2 for cleanup done; any
        // other code means repair needs an offline pass at boot, hence the ScheduleDiskRepair
        // follow-up.
        return output.ExitCode switch
        {
            0 => new ToolResult(ToolSeverity.Success, Loc.F($"Disque {letter} en bon état"),
                "Aucune erreur n'a été trouvée dans le système de fichiers.", ToolFollowUp.None),
            1 => new ToolResult(ToolSeverity.Success, Loc.F($"Disque {letter} réparé"),
                "Des erreurs mineures ont été trouvées et corrigées pendant la vérification.",
                ToolFollowUp.None),
            2 => new ToolResult(ToolSeverity.Info, Loc.F($"Disque {letter} vérifié"),
                "Un léger nettoyage interne a été effectué. Aucune action n'est nécessaire.",
                ToolFollowUp.None),
            _ => new ToolResult(ToolSeverity.Warning, Loc.F($"Erreurs sur le disque {letter}"),
                "Des erreurs ont été trouvées et doivent être réparées pendant le démarrage "
                + "de Windows (le disque ne peut pas être utilisé pendant la réparation).",
                ToolFollowUp.ScheduleDiskRepair),
        };
    }

    /// <summary>
    /// Planifie la réparation du disque au prochain démarrage (fsutil dirty
    /// set) : chkdsk corrigera alors les erreurs avant le chargement de
    /// Windows.
    /// </summary>
    public static async Task<ToolResult> ScheduleDiskRepairAsync(string letter)
    {
        TestSafety.Guard("ToolsService.ScheduleDiskRepairAsync");
        // Setting the dirty bit makes Windows run chkdsk on that volume at the next boot; letter
        // must be a volume like "C:".
        var output = await ToolRunner.RunAsync(Tool("fsutil.exe"), $"dirty set {letter}");

        return output.ExitCode == 0
            ? new ToolResult(ToolSeverity.Info, "Réparation planifiée",
                Loc.F($"Le disque {letter} sera réparé au prochain démarrage de Windows (cela peut prendre quelques minutes)."),
                ToolFollowUp.Restart)
            : new ToolResult(ToolSeverity.Error, "Planification impossible",
                ToolRunner.LastLine(output.Text), ToolFollowUp.None);
    }

    /// <summary>Vide le cache DNS : utile quand un site « ne s'ouvre plus ».</summary>
    public static async Task<ToolResult> FlushDnsAsync()
    {
        TestSafety.Guard("ToolsService.FlushDnsAsync");
        var output = await ToolRunner.RunAsync(Tool("ipconfig.exe"), "/flushdns");
        return output.ExitCode == 0
            ? new ToolResult(ToolSeverity.Success, "Cache DNS vidé",
                "Les adresses de sites mémorisées ont été effacées : utile si un site ne "
                + "s'ouvre plus ou pointe vers une mauvaise adresse.", ToolFollowUp.None)
            : new ToolResult(ToolSeverity.Error, "Échec", ToolRunner.LastLine(output.Text),
                ToolFollowUp.None);
    }

    /// <summary>
    /// Réinitialise pile réseau TCP/IP et Winsock : répare les cas de
    /// « Internet fonctionne mais certains sites ou jeux ne répondent plus »
    /// sans formater le PC.
    /// </summary>
    public static async Task<ToolResult> ResetNetworkAsync(IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.ResetNetworkAsync");
        status.Report("Vidage du cache DNS…");
        // The flush result is ignored: success of the reset is judged on Winsock alone.
        await ToolRunner.RunAsync(Tool("ipconfig.exe"), "/flushdns");
        status.Report("Réinitialisation de Winsock…");
        var winsock = await ToolRunner.RunAsync(Tool("netsh.exe"), "winsock reset");
        status.Report("Réinitialisation de TCP/IP…");
        // An "int ip reset" failure only adds a note to a success message, since some protected
        // TCP/IP keys commonly refuse the reset.
        var ip = await ToolRunner.RunAsync(Tool("netsh.exe"), "int ip reset");

        return winsock.ExitCode == 0
            ? new ToolResult(ToolSeverity.Success, "Réseau réinitialisé",
                Loc.T("Les réglages réseau de Windows ont été remis à zéro. "
                + "Redémarrez le PC pour que la réinitialisation prenne effet.")
                + (ip.ExitCode != 0 ? Loc.T(" (Certains réglages TCP/IP protégés n'ont pas pu "
                   + "être modifiés, c'est courant et sans gravité.)") : ""),
                ToolFollowUp.Restart)
            : new ToolResult(ToolSeverity.Error, "Échec de la réinitialisation",
                ToolRunner.LastLine(winsock.Text), ToolFollowUp.None);
    }

    /// <summary>
    /// Test de la mémoire vive : Windows intègre le sien (Memory Diagnostics).
    /// Sur un PC lent ou qui plante au hasard, c'est LE test à lancer avant
    /// de jeter les composants.
    /// </summary>
    public static async Task<ToolResult> ScheduleMemoryTestAsync()
    {
        TestSafety.Guard("ToolsService.ScheduleMemoryTestAsync");
        // On planifie le test pour le prochain démarrage.
        var output = await ToolRunner.RunAsync(Tool("bcdedit.exe"),
            @"/bootsequence {memdiag}");
        return output.ExitCode == 0
            ? new ToolResult(ToolSeverity.Info, "Test programmé",
                "Au prochain redémarrage, Windows testera la mémoire vive (environ 10 à 20 "
                + "minutes), puis démarrera normalement. Le résultat s'affichera ici.",
                ToolFollowUp.Restart)
            : new ToolResult(ToolSeverity.Error, "Programmation impossible",
                ToolRunner.LastLine(output.Text), ToolFollowUp.None);
    }

    /// <summary>
    /// Résultat du dernier test de mémoire, lu dans le journal d'événements
    /// Windows (source « MemoryDiagnostics-Results »).
    /// </summary>
    /// <remarks>
    /// Si le journal ne peut pas être lu, aucun résultat n'est renvoyé plutôt
    /// qu'un faux diagnostic : en cas d'incertitude, la section reste muette.
    /// </remarks>
    public static ToolResult? LastMemoryTestResult()
    {
        try
        {
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("System",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results']]]")
            { ReverseDirection = true };
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            using var ev = reader.ReadEvent();
            // No event means no test has ever run; null keeps the section hidden.
            if (ev is null) return null;

            var when = ev.TimeCreated?.ToString("dd/MM/yyyy") ?? Loc.T("date inconnue");
            // 1102 et 1202 : le test a trouvé des erreurs ; 1101 et 1201 : aucune erreur.
            return ev.Id is 1102 or 1202
                ? new ToolResult(ToolSeverity.Error, "Erreurs de mémoire détectées",
                    Loc.F($"Le test du {when} a trouvé des erreurs : une barrette de RAM est probablement défectueuse. Testez-les une par une, ou désactivez le profil XMP pour vérifier."),
                    ToolFollowUp.None)
                : new ToolResult(ToolSeverity.Success, "Mémoire saine",
                    Loc.F($"Dernier test le {when} : aucune erreur détectée."),
                    ToolFollowUp.None);
        }
        catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException
                                        or UnauthorizedAccessException)
        {
            // Le journal est illisible : on n'affiche rien plutôt que de
            // citer une date ou un verdict inventés.
            return null;
        }
    }

    /// <summary>
    /// Lecteurs fixes, avec leur capacité et, si on le connaît, leur type
    /// (SSD ou HDD).
    /// </summary>
    public static IReadOnlyList<DriveChoice> GetFixedDrives()
    {
        // Qui est un SSD : l'optimisation qui compte pour eux, c'est TRIM,
        // pas la défragmentation (voir OptimizeDriveAsync).
        var media = new Dictionary<char, string>();
        try
        {
            // Storage WMI links drive letters to physical disks in two steps: partition gives
            // DiskNumber, physical disk gives MediaType keyed by DeviceId.
            using var partitions = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DriveLetter, DiskNumber FROM MSFT_Partition");
            using var disks = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk");
            // MediaType 3 is HDD and 4 is SSD; anything else, including unspecified, maps to an
            // empty string meaning unknown type.
            var kind = disks.Get().Cast<System.Management.ManagementBaseObject>()
                .ToDictionary(d => d["DeviceId"]?.ToString() ?? "",
                              d => Convert.ToUInt16(d["MediaType"] ?? 0) switch
                              { 3 => "HDD", 4 => "SSD", _ => "" });
            foreach (var p in partitions.Get().Cast<System.Management.ManagementBaseObject>())
            {
                var letter = Convert.ToChar(p["DriveLetter"] ?? '\0');
                // Partitions without a drive letter report '\0' and are skipped.
                if (letter == 0) continue;
                // DiskNumber and DeviceId are compared as strings, e.g. 0 and "0".
                if (kind.TryGetValue(p["DiskNumber"]?.ToString() ?? "", out var k))
                    media[char.ToUpperInvariant(letter)] = k;
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                        or UnauthorizedAccessException
                                        or COMException)
        {
            // Sans ces informations, l'optimisation reste possible et sûre :
            // elle adapte simplement son opération au type de lecteur.
        }

        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d =>
            {
                // Root names look like "C:\"; the first two characters give "C:", the form chkdsk,
                // fsutil and defrag accept.
                var letter = d.Name[..2];
                var mediaType = media.TryGetValue(letter[0], out var v) ? v : "";
                // Example label: "C: Système · SSD · 476 Go", or just "C: · 476 Go" when the
                // volume has no name and media type is unknown.
                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? letter : $"{letter} {d.VolumeLabel}";
                return new DriveChoice(letter,
                    $"{label}{(mediaType.Length > 0 ? " · " + mediaType : "")} · {Format.Bytes(d.TotalSize, 0)}",
                    mediaType);
            })
            .ToList();
    }

    /// <summary>
    /// Optimise un lecteur avec son propre outil : défragmentation pour un
    /// HDD, TRIM pour un SSD (signalement des blocs libres, ce qui maintient
    /// ses performances).
    /// Les deux voies sont sûres : aucun fichier n'est supprimé ni modifié,
    /// seulement réorganisé ou marqué.
    /// </summary>
    public static async Task<ToolResult> OptimizeDriveAsync(DriveChoice drive,
        IProgress<double> percent, IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.OptimizeDriveAsync");
        // /O choisit la bonne opération selon le type du lecteur.
        var output = await ToolRunner.RunAsync(Tool("defrag.exe"),
            $"{drive.Letter} /O /U /V", percent, status);

        // The message only describes the operation; defrag /O itself picks TRIM or
        // defragmentation, so an unknown type still gets the right operation.
        var outcome = drive.MediaType == "SSD"
            ? "TRIM effectué : le SSD sait quels blocs sont libres, ce qui maintient ses performances."
            : drive.MediaType == "HDD"
                ? "Fichiers défragmentés : le disque dur lit plus vite les fichiers regroupés."
                : "Optimisation effectuée selon le type du disque.";

        return output.ExitCode == 0
            ? new ToolResult(ToolSeverity.Success, Loc.F($"Disque {drive.Letter} optimisé"), outcome,
                ToolFollowUp.None)
            : new ToolResult(ToolSeverity.Error, "Optimisation impossible",
                $"{ToolRunner.LastLine(output.Text)} (code {output.ExitCode})",
                ToolFollowUp.None);
    }

    /// <summary>
    /// Nettoie le magasin de composants : chaque mise à jour de Windows y
    /// laisse ses anciennes versions, qui occupent souvent plusieurs Go.
    /// L'espace réellement libéré est mesuré et affiché.
    /// </summary>
    public static async Task<ToolResult> CleanupComponentsAsync(
        IProgress<double> percent, IProgress<string> status)
    {
        TestSafety.Guard("ToolsService.CleanupComponentsAsync");
        // Free space is measured on the system volume, where the component store lives.
        var drive = new DriveInfo(Path.GetPathRoot(System32)!);
        var before = drive.AvailableFreeSpace;

        var output = await ToolRunner.RunAsync(Tool("dism.exe"),
            "/Online /Cleanup-Image /StartComponentCleanup /English", percent, status);

        // A new DriveInfo is created so the second reading is fresh rather than reused from the
        // first instance.
        drive = new DriveInfo(drive.Name);
        // Clamped to zero because other activity can lower free space during the cleanup, which
        // would otherwise show a negative gain.
        var gained = Math.Max(0, drive.AvailableFreeSpace - before);

        return output.ExitCode == 0
            ? new ToolResult(ToolSeverity.Success, "Composants nettoyés",
                gained > 0
                    ? Loc.F($"{Format.Bytes(gained, 1)} libérés en supprimant les anciennes versions de composants de Windows.")
                    : "Aucune ancienne version à supprimer : Windows était déjà propre.",
                ToolFollowUp.None)
            : new ToolResult(ToolSeverity.Error, "Nettoyage impossible",
                $"{ToolRunner.LastLine(output.Text)} (code 0x{output.ExitCode:X8})",
                ToolFollowUp.None);
    }

    /// <summary>
    /// Point de restauration manuel, créé par le service de points de
    /// restauration.
    /// </summary>
    public static ToolResult CreateRestorePoint()
    {
        TestSafety.Guard("ToolsService.CreateRestorePoint");
        // The timestamp in the description distinguishes several manual points created the same
        // day.
        var result = RestorePointService.Create(
            Loc.F($"Zenvorix — point manuel du {DateTime.Now:dd/MM/yyyy HH:mm}"), RestorePointService.ModifySettings);

        return result switch
        {
            RestorePointResult.Created => new ToolResult(ToolSeverity.Success,
                "Point de restauration créé",
                "Vous pourrez revenir à l'état actuel de Windows en cas de problème.",
                ToolFollowUp.None),
            RestorePointResult.Requested => new ToolResult(ToolSeverity.Info,
                "Point de restauration en cours de création",
                "Windows a accepté la demande et termine la création en arrière-plan. Le "
                + "point apparaîtra dans la liste d'ici une minute.",
                ToolFollowUp.None),
            RestorePointResult.ProtectionDisabled => new ToolResult(ToolSeverity.Warning,
                "Protection du système désactivée",
                "Windows ne crée pas de points de restauration sur ce PC. Activez la "
                + "protection du disque système pour pouvoir en créer.",
                ToolFollowUp.EnableSystemProtection),
            RestorePointResult.DisabledByPolicy => new ToolResult(ToolSeverity.Warning,
                "Restauration du système bloquée",
                Loc.T("Une stratégie Windows interdit les points de restauration sur ce PC. "
                + "Elle est souvent ajoutée par un logiciel « d'optimisation ». ")
                + Loc.T("Zenvorix peut la retirer (après l'avoir sauvegardée) et réactiver la "
                + "protection du disque système."),
                ToolFollowUp.EnableSystemProtection),
            RestorePointResult.NotElevated => new ToolResult(ToolSeverity.Error,
                "Droits administrateur requis", "Relancez Zenvorix en administrateur.",
                ToolFollowUp.None),
            _ => new ToolResult(ToolSeverity.Error, "Échec",
                "Windows n'a pas pu créer le point de restauration.", ToolFollowUp.None),
        };
    }

    /// <summary>
    /// Points de restauration existants (SystemRestore).
    /// </summary>
    public static IReadOnlyList<RestorePointInfo> GetRestorePoints()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\default", "SELECT Description, CreationTime FROM SystemRestore");
            return searcher.Get().Cast<System.Management.ManagementBaseObject>()
                .Select(p => new RestorePointInfo(
                    p["Description"] as string ?? "Point de restauration",
                    CimDate(p["CreationTime"] as string)))
                .OrderByDescending(p => p.Created)
                .ToList();
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                        or UnauthorizedAccessException
                                        or COMException)
        {
            return Array.Empty<RestorePointInfo>();
        }
    }

    /// <summary>
    /// Réactive la protection du disque système quand elle a été coupée : la
    /// condition pour pouvoir créer des points de restauration.
    /// </summary>
    public static ToolResult EnableSystemProtection()
    {
        TestSafety.Guard("ToolsService.EnableSystemProtection");
        // Une stratégie qui désactive la restauration l'emporte sur cette
        // méthode WMI : on retire donc d'abord la stratégie, après sauvegarde.
        if (RestorePointService.IsBlockedByPolicy())
        {
            var backup = RestorePointService.RemovePolicyBlock();
            if (backup is null)
                return new ToolResult(ToolSeverity.Error, "Réactivation impossible",
                    "La stratégie n'a pas pu être sauvegardée : par sécurité, rien n'a été modifié.",
                    ToolFollowUp.None);
        }

        try
        {
            using var sr = new System.Management.ManagementClass(
                new System.Management.ManagementScope(@"\\.\root\default"),
                new System.Management.ManagementPath("SystemRestore"), null);
            using var parameters = sr.GetMethodParameters("Enable");
            parameters["Drive"] = Path.GetPathRoot(System32);
            using var outcome = sr.InvokeMethod("Enable", parameters, null);

            // A missing result or ReturnValue defaults to 1, so an unknown outcome is reported as
            // a refusal, never as success.
            var code = Convert.ToUInt32(outcome?["ReturnValue"] ?? 1u);
            AppLog.Info($"Activation de la protection du système : code {code}");

            return code == 0
                ? new ToolResult(ToolSeverity.Success, "Protection activée",
                    "Windows pourra maintenant créer des points de restauration. Vous pouvez en créer un tout de suite.",
                    ToolFollowUp.None)
                : new ToolResult(ToolSeverity.Error, "Activation impossible",
                    Loc.F($"Windows a refusé l'activation (code {code})."),
                    ToolFollowUp.None);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                        or UnauthorizedAccessException
                                        or COMException)
        {
            return new ToolResult(ToolSeverity.Error, "Activation impossible", ex.Message,
                ToolFollowUp.None);
        }
    }

    /// <summary>
    /// The five-second delay lets the comment reach the user before the reboot starts.
    /// </summary>
    public static void Restart() => Process.Start(new ProcessStartInfo(Tool("shutdown.exe"),
        "/r /t 5 /c \"Redémarrage demandé par Zenvorix\"")
    { UseShellExecute = false, CreateNoWindow = true });

    static DateTime? CimDate(string? value)
    {
        // CIM dates use the DMTF format; unparsable values become null instead of a wrong date.
        try { return string.IsNullOrEmpty(value) ? null : System.Management.ManagementDateTimeConverter.ToDateTime(value); }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return null; } // date inexploitable : on n'en affiche pas
    }
}
