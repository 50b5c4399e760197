/*
 * Loads installed desktop programs and Store apps into a master list. The bound Programs
 * collection is rebuilt from that list through filter, search and sort whenever any of those
 * inputs changes. The inventory is read off the UI thread, and icons are filled in one by one
 * after the list is shown. Removing a Store app reports the outcome in an inline message and then
 * reloads everything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services.Uninstall;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.ViewModels;

public sealed partial class UninstallerViewModel : ObservableObject
{
    /// <summary>
    /// This is the unfiltered master list and is replaced wholesale on each load. Programs is
    /// always a view rebuilt from it.
    /// </summary>
    private List<ProgramItem> _all = [];

    public ObservableCollection<ProgramItem> Programs { get; } = [];

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private int filterIndex;
    [ObservableProperty] private int sortIndex;
    [ObservableProperty] private string summaryText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUninstall))]
    private ProgramItem? selectedProgram;

    /// <summary>Bandeau <i>inline</i> du résultat : Application supprimée / Échec.</summary>
    [ObservableProperty] private bool isMessageOpen;
    [ObservableProperty] private string messageTitle = "";
    [ObservableProperty] private string messageText = "";
    [ObservableProperty] private InfoBarSeverity messageSeverity;

    public bool CanUninstall => SelectedProgram is not null && !IsLoading;

    public bool ShowElevation => !Zenvorix.Services.Elevation.IsElevated;

    /// <summary>Catalogue brut (hors filtre).</summary>
    public IReadOnlyList<InstalledProgram> AllPrograms => _all.Select(p => p.Program).ToList();

    public async Task LoadAsync()
    {
        IsLoading = true;
        // The inventory runs on a thread-pool thread. The assignments after the await resume on
        // the caller's context.
        var raw = await Task.Run(() =>
            ProgramInventory.GetDesktopPrograms().Concat(ProgramInventory.GetStoreApps()).ToList());
        _all = raw.Select(p => new ProgramItem(p)).ToList();
        ApplyView();
        IsLoading = false;

        // Icônes chargées à la demande, dans le cache partagé.
        foreach (var item in _all.ToList())
            item.Icon = await IconCache.GetAsync(item.Program.IconPath, 32u);
    }

    private void ApplyView()
    {
        IEnumerable<ProgramItem> view = _all;
        // Index 1 keeps only desktop programs and index 2 keeps only Store apps. Any other value
        // shows everything.
        view = FilterIndex switch
        {
            1 => view.Where(p => !p.IsStore),
            2 => view.Where(p => p.IsStore),
            _ => view,
        };

        var search = SearchText.Trim();
        if (search.Length > 0)
        {
            // A match on either name or publisher keeps the item, ignoring case under the current
            // culture.
            view = view.Where(p =>
                p.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                p.Publisher.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        }

        // Missing sizes sort as -1 and missing dates as MinValue, so unknown values fall to the
        // bottom of descending lists. Les éditeurs inconnus passent eux aussi en fin de liste.
        view = SortIndex switch
        {
            1 => view.OrderByDescending(p => p.Program.SizeBytes ?? -1),
            2 => view.OrderByDescending(p => p.Program.InstallDate ?? DateTime.MinValue),
            3 => view.OrderBy(p => p.Program.Publisher is null)
                     .ThenBy(p => p.Publisher, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => view.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
        };

        // The query is materialized once, so the collection and the summary use the same result
        // without re-running it.
        var shown = view.ToList();
        Programs.Clear();
        foreach (var item in shown) Programs.Add(item);
        // Every rebuild clears the selection, which raises CanUninstall as false.
        SelectedProgram = null;

        // Unknown sizes count as zero. For example, sizes of 100 MB, unknown and 50 MB give a 150
        // MB total.
        var totalSize = shown.Sum(p => p.Program.SizeBytes ?? 0);
        SummaryText = Loc.F($"{shown.Count} programmes · {Zenvorix.Helpers.Format.Bytes(totalSize, 1)}");
    }

    /// <summary>Retire une application Microsoft Store (non-admin).</summary>
    public async Task RemoveStoreAppAsync(ProgramItem item)
    {
        var failure = await UninstallRunner.RemoveStoreAppAsync(item.Program);
        if (failure is null)
            ShowMessage("Application supprimée", Loc.F($"« {item.Name} » a été désinstallée."),
                InfoBarSeverity.Success);
        else
            ShowMessage("Échec de la suppression", failure, InfoBarSeverity.Error);

        // Reloads on both success and failure so the list matches the system. Through ApplyView,
        // this also clears the selection.
        await LoadAsync();
    }

    public void ShowMessage(string title, string text, InfoBarSeverity severity)
    {
        MessageTitle = title;
        MessageText = text;
        MessageSeverity = severity;
        IsMessageOpen = true;
    }

    /// <summary>
    /// CanUninstall reads IsLoading, so its change notification has to be raised by hand here.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanUninstall));

    /// <summary>
    /// Each edit of the search text rebuilds the whole view.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyView();

    partial void OnFilterIndexChanged(int value) => ApplyView();

    partial void OnSortIndexChanged(int value) => ApplyView();
}
