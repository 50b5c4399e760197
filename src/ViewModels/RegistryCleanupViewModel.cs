/*
 * Lists registry leftovers from uninstalled software and deletes the ones the user ticks.
 * ScanAsync runs the scanner on a worker thread and wraps each leftover in a LeftoverItem. Each
 * row gets a handler on its IsSelected changes, so the summary and CanRemove stay current.
 * RemoveSelectedAsync hands the selected leftovers to the remover, drops only the rows reported as
 * removed, and shows the outcome in a message bar. IsScanning and IsRemoving together drive the
 * computed IsIdle and CanRemove, which NotifyState re-announces.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Cleaning;
using Zenvorix.Services.Uninstall;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix.ViewModels;

/// <summary>Orphaned registry entries left behind by uninstalled software.</summary>
public sealed partial class RegistryCleanupViewModel : ObservableObject
{
    /// <summary>
    /// Rows are replaced on each scan, and each row carries a handler that refreshes the summary
    /// when its IsSelected flips.
    /// </summary>
    public ObservableCollection<LeftoverItem> Items { get; } = new();

    [ObservableProperty]
    public partial bool IsScanning { get; set; }

    [ObservableProperty]
    public partial bool IsRemoving { get; set; }

    [ObservableProperty] public partial bool HasResults { get; set; }
    [ObservableProperty] public partial string Summary { get; set; } = "Lancez l'analyse pour rechercher les restes de logiciels déjà supprimés.";
    [ObservableProperty] public partial bool IsMessageOpen { get; set; }
    [ObservableProperty] public partial string MessageTitle { get; set; } = "";
    [ObservableProperty] public partial string MessageText { get; set; } = "";
    [ObservableProperty] public partial Microsoft.UI.Xaml.Controls.InfoBarSeverity MessageSeverity { get; set; }

    /// <summary>
    /// These three are computed, not stored. NotifyState raises their change notifications, so any
    /// new input to them must call it too.
    /// </summary>
    public bool IsIdle => !IsScanning && !IsRemoving;
    public int SelectedCount => Items.Count(i => i.IsSelected);
    public bool CanRemove => IsIdle && SelectedCount > 0;

    partial void OnIsScanningChanged(bool value) => NotifyState();

    partial void OnIsRemovingChanged(bool value) => NotifyState();

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(SelectedCount));
    }

    public async Task ScanAsync()
    {
        IsScanning = true;
        IsMessageOpen = false;
        Summary = "Analyse du registre…";
        try
        {
            // The scan cannot be cancelled. Items is cleared only after it returns, so a failed
            // scan leaves the previous rows in place.
            var leftovers = await Task.Run(() => RegistryLeftoverScanner.Scan(CancellationToken.None));
            Items.Clear();
            foreach (var leftover in leftovers)
            {
                var item = new LeftoverItem(leftover);
                // The handler is attached before the row is added, so ticking any row later
                // updates the summary and the selected count.
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LeftoverItem.IsSelected)) UpdateSummary(); };
                Items.Add(item);
            }
            HasResults = Items.Count > 0;
            UpdateSummary();

            // All returns true on an empty list. A scan that finds nothing, or finds only Review
            // items, still records the registry task in the maintenance plan.
            if (Items.All(i => i.Leftover.Confidence == Confidence.Review))
                MaintenancePlan.Record("clean-registry");
        }
        catch (Exception ex)
        {
            AppLog.Error("Analyse des restes du registre", ex);
            Summary = "L'analyse a échoué.";
        }
        finally
        {
            IsScanning = false;
        }
    }

    private void UpdateSummary()
    {
        // Anything not marked Review counts as safe or probable. For example, 10 leftovers with 3
        // Review give 7 safe and 3 to check.
        var safe = Items.Count(i => i.Leftover.Confidence != Confidence.Review);
        Summary = Items.Count == 0
            ? "Aucun reste trouvé : votre registre est propre."
            : Loc.F($"{Items.Count} restes trouvés · {safe} sûrs ou probables (cochés) · {Items.Count - safe} à vérifier (non cochés) · {SelectedCount} sélectionnés");
        // Selection changes reach this method without touching IsScanning or IsRemoving, so
        // SelectedCount and CanRemove must be re-announced here.
        NotifyState();
    }

    public void SelectAll(bool selected)
    {
        // Each assignment fires that row's handler, so UpdateSummary runs once per changed row.
        foreach (var item in Items) item.IsSelected = selected;
    }

    public async Task RemoveSelectedAsync()
    {
        var selected = Items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0) return;

        IsRemoving = true;
        // There is no catch, so an exception from the remover reaches the caller, while finally
        // still clears IsRemoving.
        try
        {
            var report = await Task.Run(() => LeftoverRemover.Remove(
                "Restes du registre",
                selected.Select(s => s.Leftover).ToList(),
                null));

            // Fault isolation: remove only the rows whose key actually went away.
            var succeeded = report.Outcomes.Where(o => o.Success).Select(o => o.Item).ToHashSet();
            // Rows are matched through the same Leftover instances that were passed to the
            // remover. Rows that failed stay listed and selected.
            foreach (var item in selected.Where(s => succeeded.Contains(s.Leftover)).ToList())
                Items.Remove(item);

            HasResults = Items.Count > 0;
            UpdateSummary();
            // A single failure makes the title partial and the severity Warning. The backup folder
            // is reported in both cases.
            MessageTitle = report.Failed == 0 ? "Registre nettoyé" : "Nettoyage partiel";
            MessageText = Loc.F($"{report.Succeeded} élément(s) supprimé(s)") +
                          (report.Failed > 0 ? Loc.F($", {report.Failed} échec(s)") : "") +
                          Loc.F($". Sauvegarde (fichiers .reg à double-cliquer pour restaurer) : {report.BackupFolder}");
            MessageSeverity = report.Failed == 0
                ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success
                : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning;
            IsMessageOpen = true;

            // The task is recorded only when every selected leftover was removed.
            if (report.Failed == 0)
                MaintenancePlan.Record("clean-registry");
        }
        finally
        {
            IsRemoving = false;
        }
    }
}
