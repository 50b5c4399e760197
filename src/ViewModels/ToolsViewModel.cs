/*
 * Backs the tools page: a single shared instance holds two catalogues of tools, and every tool in
 * both lists is driven through the same steps. LoadAsync fills the drive lists, the memory-test
 * result and the restore-point summary once, on a worker thread. RunAsync then runs one tool at a
 * time on the thread pool, picking the ToolsService call from the tool's Id and feeding progress
 * and status text back into that ToolItem. SetBusy is the one place that turns the buttons of
 * every tool off and back on, and FollowUpAsync runs the second step that some results offer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zenvorix.Services;
using Zenvorix.Services.Tools;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvorix.ViewModels;

/// <summary>Page "Outils" : réparations, disques, point de restauration.</summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    /// <summary>Instance partagée : la même page avec le même état si on y revient.</summary>
    public static ToolsViewModel Shared { get; } = new();
    /// <summary>
    /// Stays true after the first call to LoadAsync, so coming back to the shared page does not
    /// query the drives and restore points again.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// True while a tool is running; RunAsync checks it to refuse a second run, and LoadAsync reads
    /// it to decide CanRun.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Remplit les listes du haut de page (une fois par session).</summary>
    public async Task LoadAsync()
    {
        // The flag is set before the first await, so a second call made while loading is still in
        // progress returns at once and does not load twice.
        if (_loaded) return;
        _loaded = true;

        // The three queries run one after the other on a single thread-pool thread and come back
        // as one tuple.
        var (drives, restorePoints, memoryTest) = await Task.Run(() => (
            ToolsService.GetFixedDrives(),
            ToolsService.GetRestorePoints(),
            ToolsService.LastMemoryTestResult()));

        // Le disque Windows est sélectionné par défaut.
        int systemDriveIndex = System.Math.Max(0, drives.ToList().FindIndex(d =>
            d.Letter.Equals(Path.GetPathRoot(System.Environment.SystemDirectory)?[..2],
                System.StringComparison.OrdinalIgnoreCase)));
        // The system drive's letter comes from the system directory: for example
        // "C:\Windows\system32" gives the root "C:\", cut to "C:". When no drive matches,
        // FindIndex returns -1 and Math.Max turns it into 0, so the first drive is chosen.
        foreach (var tool in RepairTools.Concat(MaintenanceTools).Where(t => t.NeedsDrive))
        {
            tool.Drives = drives;
            // Only tools with NeedsDrive get the list, and they all start on the same index.
            tool.SelectedDriveIndex = systemDriveIndex;
        }

        Find("memtest").Result = memoryTest;
        UpdateRestoreInfo(restorePoints);
        // CanRun follows IsBusy, so a run that started during loading keeps every button disabled.
        foreach (var tool in RepairTools.Concat(MaintenanceTools)) tool.CanRun = !IsBusy;
    }

    private void UpdateRestoreInfo(System.Collections.Generic.IReadOnlyList<RestorePointInfo> points)
    {
        // points[0] is shown as the most recent point, so GetRestorePoints must return the newest
        // point first.
        Find("restore").Info = points.Count == 0
            ? "Aucun point de restauration sur ce PC."
            : Loc.F($"{points.Count} point(s) · le plus récent : « {points[0].Description} » du {points[0].Created:dd/MM/yyyy à HH:mm}");
    }

    /// <summary>Un point créé par le Planificateur mettra un peu de temps avant d'apparaître.</summary>
    private async Task RefreshRestorePointsLaterAsync()
    {
        // Four checks, 20 seconds apart, cover about 80 seconds in all.
        for (int i = 0; i < 4; i++)
        {
            await Task.Delay(System.TimeSpan.FromSeconds(20));
            var points = await Task.Run(ToolsService.GetRestorePoints);
            UpdateRestoreInfo(points);
        }
    }

    /// <summary>
    /// Searches both catalogues. First throws if no tool has the id, so every id passed here must
    /// exist in RepairTools or MaintenanceTools.
    /// </summary>
    private ToolItem Find(string id) => RepairTools.Concat(MaintenanceTools).First(t => t.Id == id);

    /// <summary>Lance le bouton principal d'un outil ; <paramref name="secondary"/> = bouton secondaire.</summary>
    public async Task RunAsync(ToolItem tool, bool secondary = false)
    {
        // Only one tool can run at a time, across both lists.
        if (IsBusy) return;
        SetBusy(true, tool);
        tool.Result = null;
        tool.Progress = 0;
        tool.IsIndeterminate = true;
        tool.StatusText = "Démarrage…";

        // Progress<T> sends its callbacks to the synchronization context that is current when it
        // is created, so creating it here, before Task.Run, sends the reports back to the caller's
        // context. The first percentage turns off the indeterminate bar.
        var percent = new Progress<double>(p =>
        {
            tool.IsIndeterminate = false;
            tool.Progress = p;
        });
        var status = new Progress<string>(s => tool.StatusText = s);

        try
        {
            // For chkdsk and optimize, a null SelectedDrive fails the when guard and falls through
            // to the default arm, which gives the "no drive chosen" error. An unknown Id ends the
            // same way. For network, the secondary button does the full reset and the main button
            // only flushes DNS.
            tool.Result = tool.Id switch
            {
                "dism"       => await Task.Run(() => ToolsService.RepairWindowsImageAsync(percent, status)),
                "sfc"        => await Task.Run(() => ToolsService.RepairSystemFilesAsync(percent, status)),
                "chkdsk"     when tool.SelectedDrive is { } d
                                => await Task.Run(() => ToolsService.CheckDiskAsync(d.Letter, percent, status)),
                "network"    => secondary
                                ? await Task.Run(() => ToolsService.ResetNetworkAsync(status))
                                : await Task.Run(ToolsService.FlushDnsAsync),
                "memtest"    => await Task.Run(ToolsService.ScheduleMemoryTestAsync),
                "optimize"   when tool.SelectedDrive is { } drive
                                => await Task.Run(() => ToolsService.OptimizeDriveAsync(drive, percent, status)),
                "restore"    => await Task.Run(ToolsService.CreateRestorePoint),
                "components" => await Task.Run(() => ToolsService.CleanupComponentsAsync(percent, status)),
                _            => new ToolResult(ToolSeverity.Error, "Aucun disque choisi",
                                               "Choisissez un disque dans la liste.", ToolFollowUp.None),
            };

            // Ce que l'outil a fait compte pour le check-up du mois (et le point de restauration ne
            // sert à rien après le premier redémarrage).
            if (tool.Id == "restore" && tool.Result?.Severity <= ToolSeverity.Info)
                MaintenancePlan.Record("restore");
            // restore is recorded for any severity at or below Info in the enum's order. optimize
            // needs exactly Success, and only counts when the optimized drive is the system drive,
            // found with the same letter test as in LoadAsync.
            if (tool.Id == "optimize" && tool.Result?.Severity == ToolSeverity.Success
                && tool.SelectedDrive is { } optimized
                && optimized.Letter.Equals(Path.GetPathRoot(System.Environment.SystemDirectory)?[..2],
                    System.StringComparison.OrdinalIgnoreCase))
                MaintenancePlan.Record("optimize");
            // components is recorded only on Success.
            if (tool.Id == "components" && tool.Result?.Severity == ToolSeverity.Success)
                MaintenancePlan.Record("components");

            // La liste se rafraîchit (un nouveau point vient peut-être d'être créé).
            if (tool.Id == "restore")
            {
                // The summary is refreshed at once. When the result is Info, a later refresh is
                // also started without awaiting it, so RunAsync can finish while that refresh
                // keeps polling.
                var points = await Task.Run(ToolsService.GetRestorePoints);
                UpdateRestoreInfo(points);
                // Windows limite les points à un par 24 h : Zenvorix en planifie un pour quand le
                // nouveau ne sera plus refusé.
                if (tool.Result?.Severity == ToolSeverity.Info) RefreshRestorePointsLaterAsync();
            }
        }
        catch (System.Exception ex)
        {
            // Any exception from a tool is logged and turned into an Error result shown on the
            // card, so the page stays usable.
            AppLog.Error($"Outil « {tool.Title} »", ex);
            tool.Result = new ToolResult(ToolSeverity.Error, "Erreur", ex.Message, ToolFollowUp.None);
        }
        finally
        {
            // Runs even after an exception, so the buttons are always turned back on and the
            // status text is cleared.
            SetBusy(false, tool);
        }
    }

    /// <summary>Exécute l'action associée à un résultat (planifier, ouvrir l'onglet Windows).</summary>
    public async Task FollowUpAsync(ToolItem tool)
    {
        // A null Result, or any follow-up other than the two cases below, does nothing.
        switch (tool.Result?.FollowUp)
        {
            // Needs a chosen drive. Without one, the case does not match and the current result
            // stays as it is.
            case ToolFollowUp.ScheduleDiskRepair when tool.SelectedDrive != null:
                tool.Result = await ToolsService.ScheduleDiskRepairAsync(tool.SelectedDrive.Letter);
                break;
            // The result is replaced by the outcome of turning system protection on.
            case ToolFollowUp.EnableSystemProtection:
                tool.Result = await Task.Run(ToolsService.EnableSystemProtection);
                break;
        }
    }

    /// <summary>
    /// Turns every tool's button off or on, not only the button of the running tool.
    /// </summary>
    private void SetBusy(bool busy, ToolItem current)
    {
        IsBusy = busy;
        current.IsRunning = busy;
        foreach (var tool in RepairTools.Concat(MaintenanceTools)) tool.CanRun = !busy;
        // Only the status line is cleared when a run ends; Result and Progress stay visible.
        if (!busy) current.StatusText = "";
    }

    // ── Catalogue des outils ────────────────────────────────────────────────

    public ObservableCollection<ToolItem> RepairTools { get; } = new()
    {
        new ToolItem
        {
            // Each Id must match its arm in RunAsync's switch and the strings passed to Find, and
            // optimize, restore and components are also the names recorded by MaintenancePlan.
            Id = "dism",
            Glyph = "\uE90F",
            Title = "Réparer l'image de Windows",
            Duration = "10 à 30 min",
            Description = "Vérifie et répare les composants dont Windows se sert pour se réparer lui-même. " +
                          "À lancer en premier en cas de plantages, d'écrans bleus ou de mises à jour qui échouent.",
            Note = "Télécharge si besoin les fichiers de réparation depuis Windows Update (Microsoft).",
            ActionText = "Lancer la réparation",
        },
        new ToolItem
        {
            Id = "sfc",
            Glyph = "\uE8B7",
            Title = "Réparer les fichiers système",
            Duration = "5 à 15 min",
            Description = "Contrôle tous les fichiers protégés de Windows et remplace ceux qui sont endommagés. " +
                          "À lancer après la réparation de l'image.",
            ActionText = "Vérifier et réparer",
        },
        new ToolItem
        {
            Id = "chkdsk",
            Glyph = "\uEDA2",
            Title = "Vérifier un disque",
            Duration = "1 à 10 min",
            Description = "Recherche les erreurs du système de fichiers sans bloquer le disque ni redémarrer. " +
                          "Si une réparation est nécessaire, elle sera proposée au prochain démarrage.",
            ActionText = "Vérifier",
            NeedsDrive = true,
        },
        new ToolItem
        {
            Id = "network",
            Glyph = "\uE968",
            Title = "Réparer la connexion réseau",
            Duration = "Quelques secondes",
            Description = "Vider le cache DNS règle les sites qui ne s'ouvrent plus. La réinitialisation complète " +
                          "remet à zéro les réglages réseau de Windows quand Internet ne fonctionne plus du tout (redémarrage nécessaire).",
            ActionText = "Vider le cache DNS",
            SecondaryActionText = "Réinitialisation complète",
        },
        new ToolItem
        {
            Id = "memtest",
            Glyph = "\uEEA0",
            Title = "Tester la mémoire vive",
            Duration = "10 à 20 min au redémarrage",
            Description = "Windows teste chaque barrette de RAM au prochain démarrage, avant de se lancer. " +
                          "Utile en cas d'écrans bleus aléatoires ou de plantages de jeux.",
            ActionText = "Programmer le test",
        },
    };

    /// <summary>
    /// Kept separate from RepairTools for display, but Find, SetBusy and LoadAsync treat both lists
    /// as one.
    /// </summary>
    public ObservableCollection<ToolItem> MaintenanceTools { get; } = new()
    {
        new ToolItem
        {
            // NeedsDrive makes LoadAsync give this tool the drive list, and RunAsync uses its
            // SelectedDrive.
            Id = "optimize",
            Glyph = "\uE9F5",
            Title = "Optimiser un disque",
            Duration = "1 min (SSD) à 1 h (HDD)",
            Description = "Windows choisit la bonne méthode : TRIM pour un SSD (sans l'user), " +
                          "défragmentation pour un disque dur. Windows le fait aussi chaque semaine en arrière-plan.",
            ActionText = "Optimiser",
            NeedsDrive = true,
        },
        new ToolItem
        {
            Id = "restore",
            Glyph = "\uE777",
            Title = "Point de restauration",
            Duration = "Moins d'une minute",
            Description = "Sauvegarde l'état actuel de Windows (réglages, pilotes, logiciels) pour pouvoir y " +
                          "revenir en cas de problème. Vos documents ne sont pas concernés.",
            ActionText = "Créer un point",
        },
        new ToolItem
        {
            Id = "components",
            Glyph = "\uE74D",
            Title = "Nettoyer les composants de Windows",
            Duration = "5 à 20 min",
            Description = "Supprime les anciennes versions des composants remplacés par les mises à jour " +
                          "(dossier WinSxS). Libère souvent plusieurs centaines de Mo, sans risque.",
            ActionText = "Nettoyer",
        },
    };
}
