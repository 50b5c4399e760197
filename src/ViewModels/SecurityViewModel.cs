/*
 * Holds the security page state for the whole session through one shared instance. This state
 * covers Windows protection status, Microsoft Defender scans and signature updates, quick fixes
 * for failing checks, a trust scan of programs and browsing, browser extensions, and live network
 * connections. Most operations set a busy flag, run the service call through Task.Run, then
 * rebuild the bound collections and summary text back on the calling thread. RefreshAsync is the
 * common last step after Defender scans, signature updates and fixes. The busy flags feed computed
 * properties such as CanScan, re-announced from the partial On…Changed hooks. Two DispatcherQueue
 * timers, created on first use, drive the scan clock and the three-second connection refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services;
using Zenvorix.Services.Security;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.ViewModels;

/// <summary>État de sécurité, antivirus, analyses et menaces.</summary>
public sealed partial class SecurityViewModel : ObservableObject
{
    /// <summary>Instance partagée, conservée en mémoire pendant toute la session.</summary>
    public static SecurityViewModel Shared { get; } = new();

    /// <summary>
    /// A new source is created for each Defender scan and read by CancelScan, so a newer scan
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Created once and reused across scans; its tick only rewrites ScanStatus.
    /// </summary>
    private DispatcherQueueTimer? _elapsedTimer;
    private DateTime _scanStarted;
    /// <summary>
    /// Set after a successful UAC fix and not cleared in this class. Because the instance lives for
    /// the session, every later refresh shows the UAC check as a reboot reminder.
    /// </summary>
    private bool _uacFixPendingReboot;
    private DispatcherQueueTimer? _connectionsTimer;
    /// <summary>
    /// Re-entrancy guard, so the next timer tick does not overlap a slow connection refresh.
    /// </summary>
    private bool _refreshingConnections;

    public ObservableCollection<SecurityCheckItem> Checks { get; } = [];
    public ObservableCollection<AntivirusItem> Antivirus { get; } = [];
    public ObservableCollection<ThreatItem> Threats { get; } = [];
    /// <summary>
    /// Filled by the trust scan, then trimmed by Approve and CleanOrphansAsync.
    /// </summary>
    public ObservableCollection<FindingItem> Findings { get; } = [];
    public ObservableCollection<ExtensionItem> Extensions { get; } = [];
    public ObservableCollection<ActivityItem> Activities { get; } = [];

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private ProtectionLevel level = ProtectionLevel.Unknown;

    [ObservableProperty]
    private string statusTitle = "Vérification…";

    [ObservableProperty]
    private string statusText = "";

    [ObservableProperty]
    private bool isDefenderAvailable;

    [ObservableProperty]
    private string defenderInfo = "";

    [ObservableProperty]
    private string defenderUnavailableText = "";

    [ObservableProperty]
    private bool isScanning;

    [ObservableProperty]
    private bool isUpdatingSignatures;

    [ObservableProperty]
    private string scanStatus = "";

    [ObservableProperty]
    private bool hasThreats;

    [ObservableProperty]
    private bool isMessageOpen;

    [ObservableProperty]
    private string messageTitle = "";

    [ObservableProperty]
    private string messageText = "";

    [ObservableProperty]
    private InfoBarSeverity messageSeverity = InfoBarSeverity.Informational;

    [ObservableProperty]
    private bool isZenvorixScanning;

    [ObservableProperty]
    private string zenvorixProgress = "";

    [ObservableProperty]
    private bool hasZenvorixResults;

    [ObservableProperty]
    private string zenvorixSummary = "";

    [ObservableProperty]
    private int highCount;

    [ObservableProperty]
    private int mediumCount;

    [ObservableProperty]
    private int lowCount;

    [ObservableProperty]
    private int orphanCount;

    [ObservableProperty]
    private bool isLoadingExtensions;

    [ObservableProperty]
    private string extensionsSummary = "";

    [ObservableProperty]
    private string connectionsSummary = "";

    /// <summary>Grisé le temps du chargement du statut de Microsoft Defender.</summary>
    public bool IsDefenderUnavailable => !IsDefenderAvailable && !IsLoading;

    /// <summary>
    /// ScanAsync checks this, so a Defender scan won't start while Defender is off or while a scan
    /// or signature update is running.
    /// </summary>
    public bool CanScan => IsDefenderAvailable && !IsScanning && !IsUpdatingSignatures;

    public bool IsProtected => Level == ProtectionLevel.Protected;

    public bool IsWarningLevel => Level == ProtectionLevel.Warning;

    public bool IsDangerLevel => Level == ProtectionLevel.Danger;

    public bool CanRunZenvorixScan => !IsZenvorixScanning;

    /// <summary>
    /// OrphanCount counts findings that can be cleaned, as set in UpdateCounts.
    /// </summary>
    public bool HasOrphans => OrphanCount > 0;

    /// <summary>
    /// IsLoading feeds IsDefenderUnavailable, so the unavailable panel stays hidden while loading.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => NotifyActions();

    partial void OnLevelChanged(ProtectionLevel value)
    {
        OnPropertyChanged(nameof(IsProtected));
        OnPropertyChanged(nameof(IsWarningLevel));
        OnPropertyChanged(nameof(IsDangerLevel));
    }

    partial void OnIsDefenderAvailableChanged(bool value) => NotifyActions();

    partial void OnIsScanningChanged(bool value) => NotifyActions();

    partial void OnIsUpdatingSignaturesChanged(bool value) => NotifyActions();

    partial void OnIsZenvorixScanningChanged(bool value) => OnPropertyChanged(nameof(CanRunZenvorixScan));

    partial void OnOrphanCountChanged(int value) => OnPropertyChanged(nameof(HasOrphans));

    private void NotifyActions()
    {
        OnPropertyChanged(nameof(CanScan));
        OnPropertyChanged(nameof(IsDefenderUnavailable));
    }

    /// <summary>Chargement à l'ouverture de la page : l'état de la protection est relu à chaque visite.</summary>
    public Task InitializeAsync() => RefreshAsync();

    /// <summary>Relit l'état complet de la protection.</summary>
    public async Task RefreshAsync()
    {
        // An overlapping call returns at once instead of waiting. A caller awaiting it may resume
        // before the data already in flight is applied.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;

        try
        {
            // All four reads run on one worker thread. The threat history is read only when
            // Defender is available; otherwise the list is empty.
            var (antivirus, checks, defender, threats) = await Task.Run(() =>
            {
                var antivirus = SecurityService.GetAntivirusProducts();
                var defender = SecurityService.GetDefenderStatus();
                // The checks are built from the antivirus list read just above.
                var checks = SecurityService.GetChecks(antivirus);
                var threats = defender.Available ? SecurityService.GetThreatHistory() : [];
                return (antivirus, checks, defender, threats);
            });

            Antivirus.Clear();
            // Enabled products sort first.
            foreach (var product in antivirus.OrderByDescending(a => a.Enabled))
            {
                Antivirus.Add(new AntivirusItem(product));
            }

            // The UAC check is found by its fix kind or its title prefix, then swapped for a
            // Warning with no fix. This keeps the overall level at Warning or worse.
            if (_uacFixPendingReboot)
            {
                // Windows recharge le réglage sur demande : on ne contredit pas
                // l'utilisateur, on lui demande seulement de redémarrer.
                checks = [.. checks.Select(c => c.Fix == CheckFix.EnableUac || c.Title.StartsWith("Contrôle de compte", StringComparison.Ordinal)
                    ? new SecurityCheck(c.Title, "Réactivé : redémarrez le PC pour que la protection s'applique.", CheckLevel.Warning, CheckFix.None)
                    : c)];
            }

            Checks.Clear();
            foreach (var check in checks)
            {
                Checks.Add(new SecurityCheckItem(check));
            }

            Threats.Clear();
            foreach (var threat in threats)
            {
                Threats.Add(new ThreatItem(threat));
            }

            HasThreats = Threats.Count > 0;

            // This uses the possibly rewritten checks, so the reboot reminder also counts as a
            // warning.
            UpdateOverallStatus(antivirus, checks);
            UpdateDefender(defender, antivirus);
        }
        catch (Exception ex)
        {
            // The collections may already be partly rebuilt when this runs. Only the status fields
            // are reset here.
            AppLog.Error("État de sécurité", ex);
            StatusTitle = "État inconnu";
            StatusText = "Impossible de lire l'état de sécurité de Windows.";
            Level = ProtectionLevel.Unknown;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void UpdateOverallStatus(IReadOnlyList<AntivirusProduct> antivirus, IReadOnlyList<SecurityCheck> checks)
    {
        var activeNames = antivirus.Where(a => a.Enabled).Select(a => a.Name).ToList();

        // Danger outranks Warning, which outranks Protected. The detail of the first Danger check
        // becomes the status text.
        if (checks.Any(c => c.Level == CheckLevel.Danger))
        {
            Level = ProtectionLevel.Danger;
            StatusTitle = "À risque";
            StatusText = checks.First(c => c.Level == CheckLevel.Danger).Detail;
            return;
        }

        if (checks.Any(c => c.Level == CheckLevel.Warning))
        {
            Level = ProtectionLevel.Warning;
            StatusTitle = "Protégé, avec réserves";
            StatusText = "Votre PC est protégé, mais certains points méritent votre attention.";
            return;
        }

        Level = ProtectionLevel.Protected;
        StatusTitle = "Protégé";
        // Lists the names of enabled products joined with " et ", e.g. two products A and B read
        // "A et B".
        StatusText = Loc.F($"Protection en temps réel assurée par {string.Join(" et ", activeNames)}.");
    }

    private void UpdateDefender(DefenderStatus defender, IReadOnlyList<AntivirusProduct> antivirus)
    {
        // Setting this runs NotifyActions, which updates CanScan and IsDefenderUnavailable.
        IsDefenderAvailable = defender.Available;

        if (defender.Available)
        {
            var parts = new List<string>();
            // The version and full-scan parts are added only when present, while the quick-scan
            // part always appears, using fixed text when there is no date. For example, a version
            // and a quick scan give two parts joined by " · ".
            if (defender.SignatureVersion is { } version)
            {
                parts.Add(Loc.F($"Définitions {version}")
                    + (defender.SignatureUpdated is { } updated
                        ? Loc.F($" du {updated:dd/MM/yyyy}")
                        : ""));
            }
            parts.Add(defender.LastQuickScan is { } quick
                ? Loc.F($"Dernière analyse rapide : {quick:dd/MM/yyyy HH:mm}")
                : "Aucune analyse rapide récente");
            if (defender.LastFullScan is { } full)
            {
                parts.Add(Loc.F($"Dernière analyse complète : {full:dd/MM/yyyy}"));
            }

            DefenderInfo = string.Join(" · ", parts);
            return;
        }

        // Microsoft Defender se met en veille quand un antivirus tiers est
        // actif — Windows n'en accepte jamais deux — et vice versa.
        var rivals = antivirus.Where(a => a.Enabled && !a.IsDefender).Select(a => a.Name).ToList();
        DefenderUnavailableText = rivals.Count > 0
            ? Loc.F($"Microsoft Defender est en veille car {string.Join(" et ", rivals)} protège déjà votre PC : Windows n'autorise qu'un antivirus actif à la fois. ")
              + Loc.F($"Pour lancer une analyse, utilisez {(rivals.Count == 1 ? rivals[0] : Loc.T("votre antivirus"))}.")
            : "Microsoft Defender n'est pas actif sur ce PC. Ouvrez la Sécurité Windows pour le réactiver.";
    }

    /// <summary>Lance une analyse Microsoft Defender.</summary>
    public async Task ScanAsync(ScanType type, string? folder = null)
    {
        // This check covers Defender availability and both busy flags.
        if (!CanScan)
        {
            return;
        }

        // CancelScan cancels whichever source is current.
        _scanCts = new CancellationTokenSource();
        IsScanning = true;
        IsMessageOpen = false;

        // Any type other than Quick or Full is labelled with the folder path.
        var label = type switch
        {
            ScanType.Quick => "Analyse rapide",
            ScanType.Full => "Analyse complète",
            _ => Loc.F($"Analyse de « {folder} »")
        };

        StartElapsedTimer(label);

        try
        {
            // Task.Run unwraps the service's task. Cancellation comes back as
            // OperationCanceledException, caught below.
            var result = await Task.Run(() => SecurityService.ScanAsync(type, folder, _scanCts.Token));

            // Severity is Error if the scan did not complete, else Warning when threats were
            // found, else Success.
            ShowMessage(
                label + Loc.T(" terminée"),
                result.Message,
                !result.Completed ? InfoBarSeverity.Error
                    : result.ThreatsFound ? InfoBarSeverity.Warning
                    : InfoBarSeverity.Success);
        }
        catch (OperationCanceledException)
        {
            ShowMessage(label + Loc.T(" annulée"), "L'analyse a été interrompue.", InfoBarSeverity.Informational);
        }
        catch (Exception ex)
        {
            AppLog.Error(label, ex);
            ShowMessage(label, ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Stopping the timer first keeps a later tick from rewriting the cleared status.
            _elapsedTimer?.Stop();
            IsScanning = false;
            ScanStatus = "";
        }

        // Runs after every outcome, including cancel and error, so the scan dates and threats are
        // re-read.
        await RefreshAsync();
    }

    /// <summary>Interrompt l'analyse en cours.</summary>
    public void CancelScan() => _scanCts?.Cancel();

    /// <summary>
    /// The tick handler is attached only once, so it reads the current label from this field rather
    /// than capturing it.
    /// </summary>
    private string _scanLabel = "";

    private void StartElapsedTimer(string label)
    {
        _scanStarted = DateTime.Now;
        _scanLabel = label;
        ScanStatus = Loc.F($"{label} en cours…");

        if (_elapsedTimer is null)
        {
            // The timer is bound to the dispatcher of the thread making the first call, so that
            // first call must come from the UI thread.
            _elapsedTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _elapsedTimer.Interval = TimeSpan.FromSeconds(1);
            _elapsedTimer.Tick += (_, _) =>
            {
                var elapsed = DateTime.Now - _scanStarted;
                // Shows whole minutes, then seconds; e.g. 125 s elapsed shows 02:05.
                ScanStatus = Loc.F($"{_scanLabel} en cours… {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}");
            };
        }
        _elapsedTimer.Start();
    }

    /// <summary>Télécharge les dernières définitions de virus.</summary>
    public async Task UpdateSignaturesAsync()
    {
        // Unlike ScanAsync there is no CanScan check. A service that throws counts as a failed
        // update.
        IsUpdatingSignatures = true;
        // Stays false when the service throws, so the failure message is shown.
        var ok = false;
        try
        {
            ok = await Task.Run(SecurityService.UpdateSignaturesAsync);
        }
        catch (Exception ex)
        {
            AppLog.Error("Définitions de virus", ex);
        }
        finally
        {
            IsUpdatingSignatures = false;
        }

        // Shown after the busy flag is cleared, for success and failure alike.
        ShowMessage(
            "Définitions de virus",
            ok ? "Les définitions de Microsoft Defender sont à jour."
               : "La mise à jour a échoué. Vérifiez votre connexion Internet.",
            ok ? InfoBarSeverity.Success : InfoBarSeverity.Error);

        await RefreshAsync();
    }

    /// <summary>Applique la correction proposée pour un point en alerte.</summary>
    public async Task ApplyFixAsync(SecurityCheckItem item)
    {
        // Any other fix kind does nothing here but still leads to a refresh.
        switch (item.Fix)
        {
            case CheckFix.EnableUac:
                var enabled = await Task.Run(SecurityService.EnableUac);
                if (enabled)
                {
                    // This flag makes RefreshAsync show the UAC check as a reboot reminder.
                    _uacFixPendingReboot = true;
                    ShowMessage("Contrôle de compte réactivé", "Redémarrez le PC pour que la protection s'applique.", InfoBarSeverity.Success);
                }
                else
                {
                    ShowMessage("Échec", "Impossible de modifier le réglage de l'UAC.", InfoBarSeverity.Error);
                }
                break;

            case CheckFix.EnableFirewall:
                var firewallEnabled = await Task.Run(SecurityService.EnableFirewall);
                ShowMessage(
                    firewallEnabled ? "Pare-feu activé" : "Échec",
                    firewallEnabled ? "Le pare-feu Windows protège à nouveau tous vos réseaux." : "Impossible d'activer le pare-feu Windows.",
                    firewallEnabled ? InfoBarSeverity.Success : InfoBarSeverity.Error);
                break;
        }

        await RefreshAsync();
    }

    private void UpdateCounts()
    {
        // All four counts are recomputed from Findings. Setting OrphanCount also re-announces
        // HasOrphans.
        HighCount = Findings.Count(f => f.IsHigh);
        MediumCount = Findings.Count(f => f.IsMedium);
        LowCount = Findings.Count(f => f.IsLow);
        OrphanCount = Findings.Count(f => f.CanClean);
    }

    /// <summary>Enregistre un programme comme connu et retire ses alertes.</summary>
    public void Approve(FindingItem item)
    {
        // A finding without a path, or a failed Approve, shows an error and leaves Findings
        // unchanged.
        var path = item.Path;
        if (path is null || !ApprovedFiles.Approve(path))
        {
            ShowMessage("Échec", "Impossible d'enregistrer ce programme comme connu.", InfoBarSeverity.Error);
            return;
        }

        // Removes every approvable finding with the same path, compared case-insensitively, not
        // just the clicked one. ToList avoids changing Findings while enumerating it.
        foreach (var finding in Findings.Where(f => f.CanApprove && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Findings.Remove(finding);
        }

        UpdateCounts();
    }

    /// <summary>Supprime les entrées orphelines sélectionnées.</summary>
    public async Task CleanOrphansAsync(IReadOnlyList<FindingItem> items)
    {
        // Items that cannot be cleaned are ignored, and nothing happens if none remain.
        var orphans = items.Where(i => i.CanClean).ToList();
        if (orphans.Count == 0)
        {
            return;
        }

        var report = await Task.Run(() => OrphanCleaner.Clean(orphans.Select(o => o.Finding).ToList()));

        // Failures are keyed by DisplayPath. Each orphan's key is rebuilt through
        // OrphanCleaner.ToLeftover on its Target and looked up in this set.
        var failed = report.Outcomes.Where(o => !o.Success).Select(o => o.Item.DisplayPath).ToHashSet();
        // An orphan is removed from the list only when its own entry is not among the failed ones.
        foreach (var orphan in orphans.Where(o => !failed.Contains(OrphanCleaner.ToLeftover(o.Finding.Target!).DisplayPath)))
        {
            Findings.Remove(orphan);
        }

        UpdateCounts();

        // Any failure switches to the partial title and Warning severity. The backup folder is
        // named in both cases.
        ShowMessage(
            report.Failed == 0 ? "Entrées nettoyées" : "Nettoyage partiel",
            report.Failed == 0
                ? Loc.F($"{report.Succeeded} entrée(s) supprimée(s). Une sauvegarde a été créée : {report.BackupFolder}")
                : Loc.F($"{report.Succeeded} supprimée(s), {report.Failed} échec(s). Détails dans la sauvegarde : {report.BackupFolder}"),
            report.Failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    /// <summary>Vérifie la confiance des programmes installés et de la navigation.</summary>
    public async Task RunZenvorixScanAsync()
    {
        // Re-entrancy guard: a second call while a scan runs returns at once.
        if (IsZenvorixScanning)
        {
            return;
        }

        IsZenvorixScanning = true;
        ZenvorixProgress = "Préparation…";
        var started = DateTime.Now;

        try
        {
            // Created on the calling thread, so progress reports from the worker are posted back
            // to it before updating ZenvorixProgress.
            var progress = new Progress<string>(text => ZenvorixProgress = text);
            // The trust scan and the navigation check run one after the other on the same worker
            // and cannot be cancelled.
            var (report, navigation) = await Task.Run(() =>
                (TrustScanner.Scan(progress, CancellationToken.None), NavigationChecker.Check()));

            // Sorted by Severity's underlying order. OrderBy is stable, so equal severities keep
            // their incoming order, trust findings before navigation ones.
            var findings = report.Findings.Concat(navigation).OrderBy(f => f.Severity).ToList();

            Findings.Clear();
            foreach (var finding in findings)
            {
                Findings.Add(new FindingItem(finding));
            }

            UpdateCounts();

            // Elapsed time is rounded to whole seconds, and only high-severity findings count as
            // suspect.
            ZenvorixSummary = Loc.F($"{report.Checked} programmes vérifiés en {(DateTime.Now - started).TotalSeconds:0} s · ")
                + (HighCount == 0 ? Loc.T("aucun élément suspect") : Loc.F($"{HighCount} élément(s) suspect(s)"));
            HasZenvorixResults = true;

            // Recorded only when the scan completed without throwing.
            MaintenancePlan.Record("security");
            AppLog.Info($"Analyse Zenvorix : {report.Checked} fichiers, {HighCount} suspects, {MediumCount} à vérifier, {LowCount} infos.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Analyse Zenvorix", ex);
            ShowMessage("Analyse Zenvorix", Loc.T("L'analyse n'a pas pu aboutir : ") + ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            IsZenvorixScanning = false;
            ZenvorixProgress = "";
        }
    }

    /// <summary>Liste les extensions installées dans les navigateurs.</summary>
    public async Task LoadExtensionsAsync()
    {
        IsLoadingExtensions = true;

        try
        {
            // Read on a worker thread. The summary below is built from this list, not from
            // Extensions.
            var extensions = await Task.Run(BrowserExtensions.GetAll);

            Extensions.Clear();
            foreach (var extension in extensions)
            {
                Extensions.Add(new ExtensionItem(extension));
            }

            // Only High risk counts as doubtful. Browsers are counted by distinct name.
            var risky = extensions.Count(e => e.Risk == FindingSeverity.High);
            ExtensionsSummary = extensions.Count == 0
                ? "Aucune extension trouvée dans vos navigateurs."
                : Loc.F($"{extensions.Count} extension(s) dans {extensions.Select(e => e.Browser).Distinct().Count()} navigateur(s)")
                  + (risky > 0 ? Loc.F($" · {risky} de provenance douteuse") : " · aucune de provenance douteuse");
        }
        catch (Exception ex)
        {
            AppLog.Error("Extensions des navigateurs", ex);
            ExtensionsSummary = "Impossible de lire les extensions.";
        }
        finally
        {
            IsLoadingExtensions = false;
        }
    }

    /// <summary>Démarre le suivi périodique des connexions réseau.</summary>
    public void StartConnections()
    {
        // The timer is made once and reused, so StopConnections only pauses it.
        if (_connectionsTimer is null)
        {
            _connectionsTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _connectionsTimer.Interval = TimeSpan.FromSeconds(3);
            // Each tick starts a refresh without awaiting it. The guard flag drops ticks that
            // arrive while a refresh is still running.
            _connectionsTimer.Tick += (_, _) => _ = RefreshConnectionsAsync();
        }

        _connectionsTimer.Start();
        // Refreshes at once instead of waiting for the first three-second tick.
        _ = RefreshConnectionsAsync();
    }

    /// <summary>Arrête le suivi des connexions réseau.</summary>
    public void StopConnections() => _connectionsTimer?.Stop();

    private async Task RefreshConnectionsAsync()
    {
        if (_refreshingConnections)
        {
            return;
        }

        _refreshingConnections = true;
        try
        {
            var activity = await Task.Run(NetworkConnections.GetActivity);

            // Activities is rebuilt on every refresh.
            Activities.Clear();
            foreach (var app in activity)
            {
                Activities.Add(new ActivityItem(app));
            }

            var connected = activity.Count(a => a.InternetPeers.Count > 0);
            // A program counts as suspect when it has at least one Internet peer and its signature
            // is Unsigned or Invalid.
            var suspect = activity.Count(a => a.InternetPeers.Count > 0 && a.Signature is SignatureState.Unsigned or SignatureState.Invalid);
            ConnectionsSummary = Loc.F($"{connected} programme(s) connecté(s) à Internet")
                + (suspect > 0 ? Loc.F($" · dont {suspect} non signé(s)") : "")
                + Loc.T(" · actualisé toutes les 3 secondes");
        }
        catch (Exception ex)
        {
            // Errors are only logged, with no message shown, and the next tick tries again.
            AppLog.Error("Connexions réseau", ex);
        }
        finally
        {
            _refreshingConnections = false;
        }
    }

    /// <summary>
    /// Public, so callers can reuse the same message bar. Every call reopens it.
    /// </summary>
    public void ShowMessage(string title, string text, InfoBarSeverity severity)
    {
        MessageTitle = title;
        MessageText = text;
        MessageSeverity = severity;
        IsMessageOpen = true;
    }
}
