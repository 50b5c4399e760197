/*
 * Runs an updates page with two independent halves: software upgrades found by winget and driver
 * updates offered by Windows Update. Each half follows the same path. A scan runs off the UI
 * thread and fills an observable collection of rows, and each row's selection changes feed back
 * through RefreshSelection. An install pass then walks the selected rows, setting each row's state
 * and status text, and raises a summary through ShowMessage. Busy flags gate the Can* properties
 * through the partial change hooks, and _lastScan lets ignoring or un-ignoring a version rebuild
 * the list without scanning again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services;
using Zenvorix.Services.Updates;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.ViewModels;

public sealed partial class UpdatesViewModel : ObservableObject
{
    /// <summary>
    /// Its token goes only to the winget scan; upgrades pass CancellationToken.None, so the upgrade
    /// loop is not tied to this source.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    public ObservableCollection<SoftwareUpdateItem> Software { get; } = new();
    public ObservableCollection<DriverUpdateItem> Drivers { get; } = new();

    [ObservableProperty] bool isSoftwareBusy;
    [ObservableProperty] bool isWingetMissing;
    [ObservableProperty] string softwareSummary = "Lancez une recherche pour voir les mises à jour disponibles.";
    [ObservableProperty] bool hasSoftwareResults;

    [ObservableProperty] bool isDriversBusy;
    [ObservableProperty] string driversSummary = "Lancez une recherche auprès de Windows Update.";
    [ObservableProperty] bool hasDriverResults;
    [ObservableProperty] int pendingWindowsUpdates;
    [ObservableProperty] bool hasPendingWindowsUpdates;

    [ObservableProperty] bool isMessageOpen;
    [ObservableProperty] string messageTitle = "";
    [ObservableProperty] string messageText = "";
    [ObservableProperty] InfoBarSeverity messageSeverity;

    /// <summary>
    /// Read once when the instance is created; within this class only DisableWingetTelemetry sets
    /// it afterwards, and IsTelemetryEnabled is re-raised from OnIsTelemetryDisabledChanged.
    /// </summary>
    [ObservableProperty] bool isTelemetryDisabled = WingetService.IsTelemetryDisabled();

    public bool IsTelemetryEnabled => !IsTelemetryDisabled;

    public bool ShowElevation => !Elevation.IsElevated;

    /// <summary>
    /// Both counts exclude rows that are checked but not selectable: a row with IsSelected true and
    /// IsSelectable false adds nothing. These computed values have no backing field, so
    /// RefreshSelection must raise them whenever a row or a busy flag changes.
    /// </summary>
    public int SelectedSoftwareCount => Software.Count(s => s.IsSelected && s.IsSelectable);
    public int SelectedDriverCount => Drivers.Count(d => d.IsSelected && d.IsSelectable);
    public bool CanUpdateSoftware => !IsSoftwareBusy && SelectedSoftwareCount > 0;
    public bool CanInstallDrivers => !IsDriversBusy && SelectedDriverCount > 0;
    public bool CanScanSoftware => !IsSoftwareBusy;
    public bool CanScanDrivers => !IsDriversBusy;

    /// <summary>
    /// Called after every checkbox toggle, through the handlers attached when rows are created,
    /// after list rebuilds and from the busy-flag hooks; without it the update buttons would keep
    /// stale enabled states.
    /// </summary>
    void RefreshSelection()
    {
        OnPropertyChanged(nameof(SelectedSoftwareCount));
        OnPropertyChanged(nameof(SelectedDriverCount));
        OnPropertyChanged(nameof(CanUpdateSoftware));
        OnPropertyChanged(nameof(CanInstallDrivers));
    }

    // --- winget ---

    public async Task ScanSoftwareAsync()
    {
        // Set before the first await so the scan button disables immediately; the finally block
        // clears it on every exit, including the early return when winget is absent.
        IsSoftwareBusy = true;
        SoftwareSummary = "Recherche des mises à jour via winget…";
        try
        {
            if (!await WingetService.IsAvailableAsync())
            {
                IsWingetMissing = true;
                SoftwareSummary = "winget est introuvable sur ce PC.";
                return;
            }
            IsWingetMissing = false;

            // ScanAsync runs on the thread pool so the UI stays responsive; its result replaces
            // _lastScan before ShowScanResults reads it back on the calling context.
            _lastScan = await Task.Run(() => WingetService.ScanAsync(_cts.Token));
            ShowScanResults();
        }
        catch (OperationCanceledException)
        {
            SoftwareSummary = "Recherche annulée.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Recherche winget", ex);
            SoftwareSummary = "La recherche a échoué.";
            ShowMessage("Recherche impossible", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            IsSoftwareBusy = false;
        }
    }

    /// <summary>Dernier scan brut, conservé pour pouvoir rafraîchir la liste après un « Ignorer ».</summary>
    IReadOnlyList<SoftwareUpdate> _lastScan = [];

    /// <summary>
    /// Counts the entries of _lastScan that match a stored ignore, not the size of the settings
    /// dictionary, so ignores for packages missing from the last scan are not counted.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIgnored), nameof(IgnoredText))] int ignoredCount;

    public bool HasIgnored => IgnoredCount > 0;
    public string IgnoredText => IgnoredCount == 1
        ? "Réafficher la mise à jour ignorée"
        : Loc.F($"Réafficher les {IgnoredCount} mises à jour ignorées");

    /// <summary>
    /// Les mises à jour dont l'utilisateur a dit « non » (pour cette version précise) sont gardées hors
    /// de la liste (mais on sait le dire : une grande liste muette ressemble à une erreur).
    /// </summary>
    static bool IsIgnored(SoftwareUpdate update) =>
        AppSettings.Current.IgnoredUpdates.TryGetValue(update.Id, out var version) && version == update.AvailableVersion;

    /// <summary>
    /// Rebuilds Software from _lastScan. For example, a scan of A (explicit target), b and C yields
    /// b, C, then A, because false sorts before true and names compare case-insensitively in the
    /// current culture.
    /// </summary>
    void ShowScanResults()
    {
        Software.Clear();
        // Les logiciels qui ne peuvent pas être mis à jour sans préciser de cible sont gardés visibles,
        // mais en fin de liste.
        foreach (var update in _lastScan
                                   .Where(u => !IsIgnored(u))
                                   .OrderBy(u => u.RequiresExplicitTarget)
                                   .ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new SoftwareUpdateItem(update);
            // Each new row gets a handler so that checking or unchecking it refreshes the counts;
            // rows cleared above keep their handlers but are no longer in the collection.
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SoftwareUpdateItem.IsSelected)) RefreshSelection(); };
            Software.Add(item);
        }

        IgnoredCount = _lastScan.Count(IsIgnored);
        UpdateSoftwareSummary();
        RefreshSelection();
    }

    void UpdateSoftwareSummary()
    {
        // Zero rows can mean everything is current or that every available update was ignored; the
        // separate ignored count tells the two apart.
        HasSoftwareResults = Software.Count > 0;
        int n = Software.Count;
        SoftwareSummary = n switch
        {
            0 => "Tous vos logiciels suivis par winget sont à jour.",
            1 => "1 mise à jour disponible.",
            _ => Loc.F($"{n} mises à jour disponibles.")
        };
    }

    /// <summary>Masque cette version d'une mise à jour (voir <see cref="AppSettings.IgnoredUpdates"/>).</summary>
    public void Ignore(SoftwareUpdateItem item)
    {
        // Keyed by package id, so ignoring a newer version replaces the stored one; IsIgnored
        // matches only when the available version equals the stored one, so a later version shows
        // up again.
        AppSettings.Current.IgnoredUpdates[item.Id] = item.Update.AvailableVersion;
        AppSettings.Current.Save();
        AppLog.Info($"Mise à jour ignorée : {item.Id} {item.Update.AvailableVersion}");

        // The row is removed directly instead of rebuilding the list, which keeps the other rows'
        // selection and status; the count is recomputed from _lastScan with the new setting.
        Software.Remove(item);
        IgnoredCount = _lastScan.Count(IsIgnored);
        UpdateSoftwareSummary();
        RefreshSelection();
    }

    /// <summary>Remet sur la liste tout ce qui avait été masqué.</summary>
    public void ShowIgnored()
    {
        // Only ids present in the last scan are removed from the setting; ignores for packages not
        // in _lastScan stay stored.
        foreach (var update in _lastScan.Where(IsIgnored))
            AppSettings.Current.IgnoredUpdates.Remove(update.Id);
        AppSettings.Current.Save();

        ShowScanResults();
    }

    public async Task UpdateSelectedSoftwareAsync()
    {
        // The selection is copied into a list so that checkbox changes during the awaits do not
        // alter which rows this pass handles.
        var selected = Software.Where(s => s.IsSelected && s.IsSelectable).ToList();
        if (selected.Count == 0) return;

        IsSoftwareBusy = true;
        int ok = 0, failed = 0;
        var reboot = false;

        foreach (var item in selected)
        {
            item.State = UpdateItemState.Running;
            item.StatusText = "Préparation…";
            // On repart d'une ligne sans journal : celui d'un précédent passage ne vaut plus pour celui-ci.
            item.LogPath = null;

            // Lines longer than 80 characters are cut, so a 100-character line shows its first 80
            // followed by an ellipsis. Progress<T> posts the callback to the context captured
            // here, so StatusText is set on that context.
            var status = new Progress<string>(line => item.StatusText = line.Length > 80 ? line[..80] + "…" : line);
            try
            {
                // Packages are upgraded one after another; each upgrade is awaited before the next
                // one starts.
                var result = await Task.Run(() => WingetService.UpgradeAsync(item.Update, status, CancellationToken.None));
                item.State = result.Success ? UpdateItemState.Done : UpdateItemState.Failed;
                item.StatusText = result.Message;
                item.LogPath = result.LogPath;
                // When files are locked, the status is replaced by the names of the locking
                // processes, or keeps winget's message if none are found.
                if (result.FilesInUse)
                    // On dit quoi fermer, et qu'il faudra relancer la mise à jour.
                    item.StatusText = await DescribeLockersAsync(item.Name, result.Message);
                // The flag accumulates with OR, so a single package that needs a restart is enough
                // to add the restart notice.
                reboot |= result.RebootRequired;
                if (result.Success) ok++; else failed++;
            }
            catch (OperationCanceledException)
            {
                item.State = UpdateItemState.Failed;
                item.StatusText = "Annulé";
                // A cancellation stops the whole pass: rows not yet reached keep their earlier
                // state, and neither counter changes for this row.
                break;
            }
            catch (Exception ex)
            {
                AppLog.Error($"Mise à jour de {item.Id}", ex);
                item.State = UpdateItemState.Failed;
                item.StatusText = ex.Message;
                failed++;
            }
        }

        IsSoftwareBusy = false;

        // With ok = 2 and failed = 1 the warning text is used. With failed = 0 the success text is
        // used, even when ok is 0 because the first row was cancelled.
        var text = failed == 0
            ? Loc.F($"{ok} logiciel(s) mis à jour.")
            : Loc.F($"{ok} logiciel(s) mis à jour, {failed} non mis à jour. Chaque ligne explique pourquoi et quoi faire : ")
              + Loc.T("ces blocages viennent en général de l'installeur du logiciel lui-même, pas de votre PC.");
        if (reboot) text += " Un redémarrage est nécessaire pour terminer.";
        ShowMessage(
            "Mises à jour terminées",
            text,
            failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    /// <summary>
    /// Nomme les programmes qui verrouillent les fichiers du logiciel, pour dire quoi fermer.
    /// À défaut de savoir lesquels, on renvoie le message winget tel quel.
    /// </summary>
    static async Task<string> DescribeLockersAsync(string softwareName, string fallback)
    {
        // The install directory lookup and the lock scan run on the thread pool; a missing
        // directory yields an empty list, which falls back to winget's message.
        var lockers = await Task.Run(() =>
        {
            var installDir = LockingProcessFinder.FindInstallDir(softwareName);
            return installDir is null
                ? (IReadOnlyList<string>)[]
                : LockingProcessFinder.Find(installDir);
        });

        if (lockers.Count == 0) return fallback;

        // Process names are joined with commas, and the wording switches between singular and
        // plural with the count.
        return Loc.F($"Bloqué par : {string.Join(", ", lockers)}. Fermez {(lockers.Count == 1 ? Loc.T("ce programme") : "ces programmes")} puis relancez la mise à jour.");
    }

    // --- Windows Update (pilotes) ---

    /// <summary>
    /// winget ne regarde que les logiciels : les pilotes passent par Windows Update.
    /// </summary>
    public async Task ScanDriversAsync()
    {
        IsDriversBusy = true;
        DriversSummary = "Recherche auprès de Windows Update… Cela peut prendre une minute.";
        try
        {
            // Rows are replaced only after Scan returns, so a scan that throws leaves the previous
            // driver list in place.
            var scan = await Task.Run(WindowsUpdateService.Scan);

            Drivers.Clear();
            foreach (var driver in scan.Drivers)
            {
                var item = new DriverUpdateItem(driver);
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DriverUpdateItem.IsSelected)) RefreshSelection(); };
                Drivers.Add(item);
            }

            HasDriverResults = Drivers.Count > 0;
            // « À jour » compte aussi : l'étape se referme sans qu'on ait rien dû installer.
            if (Drivers.Count == 0) MaintenancePlan.Record("drivers");
            // Other pending Windows updates are reported next to the drivers; the boolean mirrors
            // whether that count is above zero.
            PendingWindowsUpdates = scan.PendingWindowsUpdates;
            HasPendingWindowsUpdates = scan.PendingWindowsUpdates > 0;

            int n = Drivers.Count;
            DriversSummary = n switch
            {
                0 => "Aucun nouveau pilote proposé par Windows Update : vos pilotes sont à jour.",
                1 => "1 pilote disponible.",
                _ => Loc.F($"{n} pilotes disponibles.")
            };
        }
        catch (Exception ex)
        {
            AppLog.Error("Recherche Windows Update", ex);
            DriversSummary = "La recherche a échoué.";
            ShowMessage("Windows Update indisponible", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            IsDriversBusy = false;
        }
    }

    public async Task InstallSelectedDriversAsync()
    {
        var selected = Drivers.Where(d => d.IsSelected && d.IsSelectable).ToList();
        if (selected.Count == 0) return;

        IsDriversBusy = true;
        foreach (var item in selected)
        {
            item.State = UpdateItemState.Running;
            item.StatusText = "En attente…";
        }

        // Reports identify a driver by object reference, so they are matched to rows with
        // ReferenceEquals on the same DriverUpdate instances passed to Install; reports for
        // unknown drivers are dropped.
        var progress = new Progress<(Zenvorix.Services.Updates.DriverUpdate Driver, string Status)>(p =>
        {
            var item = selected.FirstOrDefault(i => ReferenceEquals(i.Driver, p.Driver));
            if (item is not null) item.StatusText = p.Status;
        });

        IReadOnlyList<Zenvorix.Services.Updates.DriverInstallResult> results;
        bool reboot;
        try
        {
            (results, reboot) = await Task.Run(() =>
                WindowsUpdateService.Install(selected.Select(s => s.Driver).ToList(), progress));
        }
        catch (Exception ex)
        {
            // An install that throws marks every selected row as failed.
            AppLog.Error("Installation des pilotes", ex);
            foreach (var item in selected)
            {
                item.State = UpdateItemState.Failed;
                item.StatusText = ex.Message;
            }
            return;
        }
        finally
        {
            // Busy is cleared on both the success and the failure path, before rows are updated
            // from the results.
            IsDriversBusy = false;
        }

        foreach (var result in results)
        {
            // Results whose driver is not among the selected instances are skipped here but still
            // counted below.
            var item = selected.FirstOrDefault(i => ReferenceEquals(i.Driver, result.Driver));
            if (item is null) continue;
            item.State = result.Success ? UpdateItemState.Done : UpdateItemState.Failed;
            item.StatusText = result.Message;
        }

        // The step is recorded only when every result succeeded and there was at least one: 3 of 3
        // records it, while 2 of 3 or an empty result list does not.
        int installed = results.Count(r => r.Success);
        if (installed == results.Count && results.Count > 0)
            MaintenancePlan.Record("drivers");
        int failed = results.Count - installed;

        // failed is derived from the results, not the selection, so rows that Install reported
        // nothing for count as neither installed nor failed.
        var text = failed == 0
            ? Loc.F($"{results.Count} pilote(s) installé(s).")
            : Loc.F($"{installed} installé(s), {failed} échec(s).");
        if (reboot) text += " Redémarrez le PC pour terminer l'installation.";

        ShowMessage(
            "Pilotes",
            text,
            failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    public void DisableWingetTelemetry()
    {
        // The flag is set only when DisableTelemetry reports success; otherwise the setting keeps
        // its state and an error message is shown.
        if (WingetService.DisableTelemetry())
        {
            IsTelemetryDisabled = true;
            ShowMessage(
                "Télémétrie de winget désactivée",
                "winget n'enverra plus de données d'utilisation à Microsoft.",
                InfoBarSeverity.Success);
        }
        else
            ShowMessage(
                "Échec",
                "Impossible de modifier les réglages de winget.",
                InfoBarSeverity.Error);
    }

    /// <summary>
    /// Used by every path that reports to the user; IsMessageOpen is set last, so the bar opens
    /// after its title, text and severity are in place.
    /// </summary>
    public void ShowMessage(string title, string text, InfoBarSeverity severity)
    {
        MessageTitle = title;
        MessageText = text;
        MessageSeverity = severity;
        IsMessageOpen = true;
    }
    /// <summary>
    /// A busy change affects CanScanSoftware as well as CanUpdateSoftware, so this hook raises the
    /// scan flag and reuses RefreshSelection for the rest.
    /// </summary>
    partial void OnIsSoftwareBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanScanSoftware));
        RefreshSelection();
    }

    partial void OnIsDriversBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanScanDrivers));
        RefreshSelection();
    }

    partial void OnIsTelemetryDisabledChanged(bool value) => OnPropertyChanged(nameof(IsTelemetryEnabled));

    /// <summary>
    /// A single shared instance keeps the scan results and running installs alive when the user
    /// leaves the page and comes back. _cts is never cancelled.
    /// </summary>
    public static UpdatesViewModel Shared { get; } = new();
}
