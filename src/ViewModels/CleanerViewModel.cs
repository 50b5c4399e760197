/*
 * Backs the cleaner view by turning each target from CleanerService.GetTargets into a checkable
 * item and driving two passes over them. AnalyzeAsync scans every available item at once and
 * stores the result in its Scan. CleanAsync then cleans the checked, non-empty scans one after
 * another, feeding a shared progress counter. Any change to an item's IsSelected or Scan
 * recomputes the selection text and CanClean on the view model. Each run creates a new
 * cancellation source in _cts, and Cancel signals whichever source was created last.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Cleaning;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.ViewModels;

/// <summary>Une case du nettoyeur (fichiers temporaires, corbeille, vignettes…).</summary>
public sealed partial class CleanCategoryItem : ObservableObject
{
    public CleanCategoryItem(CleanTarget target)
    {
        Target = target;
        // Targets needing admin rights are usable only when the process is elevated.
        IsAvailable = !target.RequiresAdmin || Elevation.IsElevated;
        // An unavailable item never starts checked, even if its target is selected by default.
        IsSelected = target.SelectedByDefault && IsAvailable;
    }

    public CleanTarget Target { get; }
    public string Name => Target.Name;
    public string Description => Target.Description;
    public string Glyph => Target.Glyph;

    /// <summary>Faux quand l'élément demande des droits qu'on n'a pas (visible mais grisé).</summary>
    public bool IsAvailable { get; }
    public bool IsLocked => !IsAvailable;
    /// <summary>
    /// The missing-rights message replaces the target's own note while the item is locked.
    /// </summary>
    public string? Note => !IsAvailable ? "Nécessite les droits administrateur." : Target.Note;
    public bool HasNote => !string.IsNullOrEmpty(Note);

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private CleanScan? scan;
    [ObservableProperty] private string sizeText = "";
    [ObservableProperty] private string detailText = "";
    [ObservableProperty] private string? warning;
    [ObservableProperty] private bool hasWarning;
    [ObservableProperty] private bool canShowFiles;

    /// <summary>
    /// Derives the warning, the file-list flag and both texts from the new scan. The recycle bin
    /// never offers a file list. A count of 0 shows "Rien à nettoyer" with no detail, a count of 1
    /// shows "1 élément", and 1234 shows "1,234 éléments" in N0 format.
    /// </summary>
    partial void OnScanChanged(CleanScan? value)
    {
        Warning = value?.Warning;
        HasWarning = value?.Warning != null;
        CanShowFiles = value != null && !value.IsRecycleBin && value.Count > 0;

        if (value is null)
        {
            SizeText = "";
            DetailText = "";
            return;
        }
        SizeText = value.Count == 0 ? "Rien à nettoyer" : Format.Bytes(value.Size);
        DetailText = value.Count == 0 ? "" : value.Count == 1 ? "1 élément" : Loc.F($"{value.Count:N0} éléments");
    }
}

/// <summary>État de la vue Nettoyeur.</summary>
public sealed partial class CleanerViewModel : ObservableObject
{
    /// <summary>
    /// Replaced at the start of each analysis or cleaning run, so Cancel reaches only the latest
    /// run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<CleanCategoryItem> Categories { get; } = [];

    [ObservableProperty]
    private CleanerState state;

    /// <summary>Vrai pendant l'analyse ET le nettoyage (verrouille les boutons).</summary>
    public bool IsBusy => State is CleanerState.Scanning or CleanerState.Cleaning;
    public bool IsScanning => State == CleanerState.Scanning;
    public bool IsIdle => !IsBusy;
    /// <summary>
    /// Stays false after a completed clean, because the state is then Done rather than Scanned.
    /// </summary>
    public bool CanClean => State == CleanerState.Scanned && SelectedBytes > 0;

    [ObservableProperty] private string headlineText = "Analysez votre PC pour voir l'espace récupérable.";
    [ObservableProperty] private string selectionText = "";
    [ObservableProperty] private double progress;

    [ObservableProperty] private bool isMessageOpen;
    [ObservableProperty] private string messageTitle = "";
    [ObservableProperty] private string messageText = "";
    [ObservableProperty] private InfoBarSeverity messageSeverity = InfoBarSeverity.Informational;

    public bool ShowElevation => !Elevation.IsElevated;

    /// <summary>Octets cumulés des cases cochées.</summary>
    public long SelectedBytes =>
        Categories.Where(c => c.IsSelected && c.Scan != null).Sum(c => c.Scan!.Size);

    public CleanerViewModel()
    {
        foreach (CleanTarget target in CleanerService.GetTargets())
        {
            var item = new CleanCategoryItem(target);
            // Checking a box or receiving a new scan refreshes the selection total and CanClean.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(CleanCategoryItem.IsSelected)
                    or nameof(CleanCategoryItem.Scan))
                    UpdateSelection();
            };
            Categories.Add(item);
        }
    }

    /// <summary>
    /// The derived flags have no backing fields, so each state change has to raise them here.
    /// </summary>
    partial void OnStateChanged(CleanerState value)
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanClean));
    }

    private void UpdateSelection()
    {
        long bytes = SelectedBytes;
        // The total is shown only once results exist. During a scan or clean the text is blank.
        SelectionText = State is CleanerState.Scanned or CleanerState.Done
            ? Loc.F($"{Format.Bytes(bytes)} sélectionnés")
            : "";
        OnPropertyChanged(nameof(CanClean));
    }

    public async Task AnalyzeAsync()
    {
        _cts = new CancellationTokenSource();
        State = CleanerState.Scanning;
        HeadlineText = "Analyse en cours…";
        IsMessageOpen = false;

        // The async lambdas start only when WhenAll enumerates them, so all available items scan
        // concurrently. Locked items are never scanned and keep a null Scan.
        IEnumerable<Task> scans = Categories
            .Where(c => c.IsAvailable)
            .Select(async item =>
            {
                item.IsBusy = true;
                try
                {
                    // The scan runs on the thread pool. Scan is assigned after the await, which
                    // raises OnScanChanged.
                    item.Scan = await Task.Run(() => item.Target.Scan(_cts!.Token));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled scan clears the item, which blanks its size and detail texts.
                    item.Scan = null;
                }
                catch (Exception ex)
                {
                    AppLog.Error($"Analyse « {item.Name} »", ex);
                    // A failed scan leaves nothing to clean, like a cancelled one; the text is
                    // set after Scan, whose change blanks it.
                    item.Scan = null;
                    item.SizeText = "Échec de l'analyse";
                }
                finally
                {
                    item.IsBusy = false;
                }
            });

        await Task.WhenAll(scans);

        // Counts every scanned item, checked or not. Scans of 100 MB and 50 MB give a 150 MB
        // headline.
        long total = Categories.Where(c => c.Scan != null).Sum(c => c.Scan!.Size);
        HeadlineText = Loc.F($"{Format.Bytes(total)} récupérables");
        // The state reaches Scanned even after a cancellation, with the cancelled items simply
        // left empty.
        State = CleanerState.Scanned;
        UpdateSelection();
    }

    public async Task CleanAsync()
    {
        var selected = Categories
            .Where(c => c.IsSelected && c.Scan != null && c.Scan.Count > 0)
            .ToList();
        // With nothing to clean, the state and texts are left untouched.
        if (selected.Count == 0) return;

        _cts = new CancellationTokenSource();
        State = CleanerState.Cleaning;
        Progress = 0;

        // The floor of 1 prevents division by zero when every selected scan reports size 0.
        long totalBytes = Math.Max(1, selected.Sum(c => c.Scan!.Size));
        long done = 0;
        // Reports carry increments, not totals. With totalBytes 200, reports of 50 and 50 give 25%
        // and then 50%. Progress<T> runs the callback through the context captured here.
        var bar = new Progress<long>(bytes =>
        {
            done += bytes;
            Progress = 100.0 * done / totalBytes;
        });

        long freed = 0;
        int deleted = 0, skipped = 0;
        bool cancelled = false;

        // Items are cleaned one at a time, so the headline always names the current item.
        foreach (CleanCategoryItem item in selected)
        {
            HeadlineText = Loc.F($"Nettoyage : {Loc.T(item.Name)}…");
            item.IsBusy = true;
            CleanResult? result = null;
            try
            {
                result = await Task.Run(() => CleanerService.Clean(item.Scan!, bar, _cts.Token));
                freed += result.FreedBytes;
                deleted += result.DeletedFiles;
                skipped += result.SkippedFiles;
                AppLog.Info($"Nettoyage « {item.Name} » : {result.DeletedFiles} supprimés, " +
                            $"{result.SkippedFiles} ignorés, {result.FreedBytes} octets.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole run; the finally block still resets this item.
                cancelled = true;
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged and the loop continues. Result stays null, so the item
                // shows "Échec".
                AppLog.Error($"Nettoyage « {item.Name} »", ex);
            }
            finally
            {
                item.IsBusy = false;
                // Clearing Scan drops the item from SelectedBytes and from any later clean. The
                // texts are written afterwards because the change blanks them.
                item.Scan = null;
                // A result that freed 0 bytes shows "Fichiers utilisés", for example when every
                // file was in use.
                item.SizeText = result == null ? "Échec"
                    : result.FreedBytes > 0 ? Loc.F($"{Format.Bytes(result.FreedBytes)} libérés")
                    : "Fichiers utilisés";
                item.DetailText = result is { SkippedFiles: > 0 } ? Loc.F($"{result.SkippedFiles:N0} ignorés") : "";
            }
        }

        // A cancelled run neither claims to have finished nor records the step.
        if (cancelled) return;

        Progress = 100;
        State = CleanerState.Done;
        HeadlineText = freed > 0
            ? Loc.F($"{Format.Bytes(freed)} libérés")
            : "Aucun espace libéré";
        MessageTitle = "Nettoyage terminé";
        // The skipped count is mentioned only when it is non-zero.
        MessageText = skipped == 0
            ? Loc.F($"{deleted:N0} fichiers supprimés.")
            : Loc.F($"{deleted:N0} fichiers supprimés · {skipped:N0} ignorés car en cours d'utilisation (c'est normal).");
        MessageSeverity = InfoBarSeverity.Success;
        IsMessageOpen = true;
        UpdateSelection();
        // The maintenance step is recorded only after a run that was not cancelled.
        MaintenancePlan.Record("clean-files");
    }

    /// <summary>
    /// Does nothing before the first run, when no source exists yet.
    /// </summary>
    public void Cancel() => _cts?.Cancel();
}

/// <summary>Un processus gourmand diffusé à l'accueil.</summary>
public sealed class TopProcess(string name, string cpu, string memory)
{
    public string Name { get; } = name;
    public string Cpu { get; } = cpu;
    public string Memory { get; } = memory;
}
