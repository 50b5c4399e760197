/*
 * Drives a page that lists running processes and startup programs. A dispatcher timer calls
 * RefreshAsync every two seconds. Each refresh samples processes on a worker thread, updates or
 * creates one ProcessItem per ProcessKey in _all, and drops keys that are gone. ApplyView then
 * filters and sorts those same objects into Processes, moving existing entries instead of
 * rebuilding the list. Startup entries load separately through LoadStartupAsync; keys the user
 * disabled are kept in AppSettings so an entry switched back on from outside can be flagged.
 * Action outcomes and errors go through ShowMessage into the Message* properties.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix.ViewModels;

public sealed partial class ProcessesViewModel : ObservableObject
{
    /// <summary>
    /// Used only inside the Task.Run in RefreshAsync; the _busy flag keeps two samples from running
    /// at the same time.
    /// </summary>
    readonly ProcessMonitor _monitor = new();
    /// <summary>
    /// Every sampled process, unfiltered, kept across refreshes so each process keeps the same
    /// ProcessItem instance; Processes holds a filtered, sorted subset of these same objects.
    /// </summary>
    readonly Dictionary<ProcessKey, ProcessItem> _all = [];

    /// <summary>
    /// Changed only through Sync, which moves, removes or inserts items and never replaces one that
    /// is still wanted.
    /// </summary>
    public ObservableCollection<ProcessItem> Processes { get; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial bool IsPaused { get; set; }

    [ObservableProperty]
    public partial ProcessItem? SelectedProcess { get; set; }

    [ObservableProperty]
    public partial ProcessSortColumn SortColumn { get; set; } = ProcessSortColumn.Cpu;

    [ObservableProperty]
    public partial bool SortDescending { get; set; } = true;

    [ObservableProperty]
    public partial string SummaryText { get; set; } = "Chargement…";

    // --- Démarrage (catégorie dédiée) ------------------------------------
    [ObservableProperty]
    public partial bool IsStartupLoading { get; set; }

    [ObservableProperty]
    public partial string StartupSummary { get; set; } = "";

    public ObservableCollection<StartupItem> StartupItems { get; } = [];

    // --- Messages (pilotés depuis ici, affichés par la page) --------------
    [ObservableProperty]
    public partial bool IsMessageOpen { get; set; }

    [ObservableProperty]
    public partial string? MessageTitle { get; set; } = "";

    [ObservableProperty]
    public partial string? MessageText { get; set; } = "";

    [ObservableProperty]
    public partial InfoBarSeverity MessageSeverity { get; set; } = InfoBarSeverity.Informational;

    [ObservableProperty]
    public partial bool IsElevationOffered { get; set; }

    /// <summary>
    /// Computed, so OnSelectedProcessChanged raises its change notification by hand; false when
    /// nothing is selected or the selection is protected.
    /// </summary>
    public bool CanTerminate => SelectedProcess is { IsProtected: false };

    public bool CanReveal => SelectedProcess?.HasPath == true;

    // Flèches de tri : On utilise des icônes uniquement (Segoe Fluent Icons)
    public string NameArrow => Arrow(ProcessSortColumn.Name);
    public string PidArrow => Arrow(ProcessSortColumn.Pid);
    public string CpuArrow => Arrow(ProcessSortColumn.Cpu);
    public string MemoryArrow => Arrow(ProcessSortColumn.Memory);
    public string ThreadsArrow => Arrow(ProcessSortColumn.Threads);

    /// <summary>
    /// Only the active sort column gets a glyph; every other column gets an empty string, so at
    /// most one header shows an arrow.
    /// </summary>
    private string Arrow(ProcessSortColumn column)
    {
        if (SortColumn != column)
            return "";

        return SortDescending
            ? ArrowDown
            : ArrowUp;
    }

    const string ArrowDown = "\uE70D";
    const string ArrowUp = "\uE70E";

    /// <summary>
    /// Picking the current column flips the direction. A new column starts descending for Cpu,
    /// Memory and Threads and ascending for Name and Pid. For example, from Cpu descending, picking
    /// Cpu gives ascending, and then picking Name gives ascending by name.
    /// </summary>
    public void SortBy(ProcessSortColumn column)
    {
        if (SortColumn == column)
            SortDescending = !SortDescending;
        else
        {
            SortColumn = column;
            SortDescending = column is ProcessSortColumn.Cpu or ProcessSortColumn.Memory or ProcessSortColumn.Threads;
        }

        // The arrow properties are computed from SortColumn and SortDescending, so each one must
        // be notified here for the headers to update.
        OnPropertyChanged(nameof(NameArrow));
        OnPropertyChanged(nameof(PidArrow));
        OnPropertyChanged(nameof(CpuArrow));
        OnPropertyChanged(nameof(MemoryArrow));
        OnPropertyChanged(nameof(ThreadsArrow));
        ApplyView();
    }

    DispatcherQueueTimer? _timer;

    /// <summary>
    /// Reuses an existing timer, so calling Start twice adds no second Tick handler. It also
    /// refreshes at once instead of waiting two seconds for the first tick.
    /// </summary>
    public void Start()
    {
        _timer ??= CreateTimer();
        _timer.Start();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Unhooks Tick and drops the timer so the next Start builds a fresh one; does nothing if Start
    /// was never called.
    /// </summary>
    public void Stop()
    {
        if (_timer is null)
            return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }

    DispatcherQueueTimer CreateTimer()
    {
        // Takes the calling thread's DispatcherQueue, so Start must run on a thread that has one;
        // ticks then arrive on that thread.
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(2);
        timer.Tick += OnTick;
        return timer;
    }

    void OnTick(DispatcherQueueTimer sender, object args) => _ = RefreshAsync();

    /// <summary>
    /// Set while a refresh is in flight; a tick that arrives during a slow sample returns at once
    /// instead of overlapping.
    /// </summary>
    bool _busy;

    partial void OnSearchTextChanged(string value) => ApplyView();

    /// <summary>
    /// Pausing only makes RefreshAsync return early while the timer keeps ticking; unpausing
    /// refreshes immediately.
    /// </summary>
    partial void OnIsPausedChanged(bool value)
    {
        if (!value)
            _ = RefreshAsync();
    }

    partial void OnSelectedProcessChanged(ProcessItem? value)
    {
        OnPropertyChanged(nameof(CanTerminate));
        OnPropertyChanged(nameof(CanReveal));
    }

    public async Task RefreshAsync()
    {
        if (_busy || IsPaused)
            return;

        _busy = true;
        try
        {
            // Sampling and detail lookup run off the dispatcher thread. Details are fetched for
            // every sampled key, and Prune receives the set of keys seen in this sample.
            var (samples, details) = await Task.Run(() =>
            {
                var list = _monitor.Sample();
                var meta = new Dictionary<ProcessKey, ProcessDetails>(list.Count);
                foreach (var s in list)
                    meta[s.Key] = ProcessInfoResolver.Get(s.Key);
                ProcessInfoResolver.Prune(meta.Keys.ToHashSet());
                return (list, meta);
            });

            var alive = new HashSet<ProcessKey>(samples.Count);
            var created = new List<ProcessItem>();
            double totalCpu = 0;
            long totalMemory = 0;

            foreach (var sample in samples)
            {
                alive.Add(sample.Key);
                totalCpu += sample.CpuPercent;
                totalMemory += sample.PrivateWorkingSet;

                // Existing items are updated in place so bound rows and the selection stay
                // attached to the same object; only new keys get a ProcessItem built from their
                // details.
                if (_all.TryGetValue(sample.Key, out var existing))
                {
                    existing.Update(sample);
                }
                else
                {
                    var item = new ProcessItem(sample, details[sample.Key]);
                    _all[sample.Key] = item;
                    created.Add(item);
                }
            }

            // ToList copies the stale keys first, because removing from a dictionary while
            // enumerating its keys would throw.
            foreach (var key in _all.Keys.Where(k => !alive.Contains(k)).ToList())
                _all.Remove(key);

            // Total CPU is capped at 100, so samples summing to 103.4 show as 100. Memory is the
            // sum of each process's PrivateWorkingSet.
            SummaryText = Loc.F($"{samples.Count} processus · CPU {Format.Percent(Math.Min(totalCpu, 100))} · Mémoire {Format.Bytes(totalMemory, 1)}");

            ApplyView();
            // Icons are fetched only for newly created items, without awaiting, after the view is
            // applied so rows appear before their icons.
            if (created.Count > 0)
                _ = LoadIconsAsync(created);
        }
        catch (Exception ex)
        {
            // A failed refresh shows an error; the finally block still clears _busy so the next
            // tick can try again.
            ShowMessage("Actualisation impossible", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    void ApplyView()
    {
        IEnumerable<ProcessItem> query = _all.Values;

        // Names match case-insensitively in the current culture, while the PID matches only as a
        // prefix: "12" matches PID 1234 but not 312.
        var search = SearchText.Trim();
        if (search.Length > 0)
        {
            query = query.Where(p =>
                p.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || p.ImageName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || p.Pid.ToString().StartsWith(search, StringComparison.Ordinal));
        }

        // Any column not listed falls back to the lowercased display name.
        Func<ProcessItem, IComparable> key = SortColumn switch
        {
            ProcessSortColumn.Pid => p => p.Pid,
            ProcessSortColumn.Cpu => p => p.Cpu,
            ProcessSortColumn.Memory => p => p.Memory,
            ProcessSortColumn.Threads => p => p.Threads,
            _ => p => p.DisplayName.ToLowerInvariant(),
        };

        // Ties are broken by PID so rows with equal keys do not depend on the dictionary's
        // enumeration order.
        var ordered = (SortDescending ? query.OrderByDescending(key) : query.OrderBy(key))
            .ThenBy(p => p.Pid)
            .ToList();

        // Reconciliation in place so the selection and the scroll position survive every refresh
        IsSyncing = true;
        // IsSyncing stays true for the whole reconciliation so listeners can recognise collection
        // changes raised by Sync; the finally block resets it even if Sync throws.
        try
        {
            Sync(Processes, ordered);
        }
        finally
        {
            IsSyncing = false;
        }

        // Clears the selection when its process is filtered out or has exited.
        if (SelectedProcess is not null && !ordered.Contains(SelectedProcess))
            SelectedProcess = null;

        ViewSynced?.Invoke(this, EventArgs.Empty);
    }

    public bool IsSyncing { get; private set; }
    public event EventHandler? ViewSynced;

    /// <summary>
    /// Removes unwanted items back to front so indexes stay valid, then walks the desired
    /// positions, skipping matches, moving items already present and inserting new ones. Example:
    /// target [A,B,C], desired [C,A]. Removing B gives [A,C]; at i=0, C moves from 1 to 0, giving
    /// [C,A]; at i=1, A already matches.
    /// </summary>
    static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
        where T : class
    {
        var wanted = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);
        for (int i = target.Count - 1; i >= 0; i--)
            if (!wanted.Contains(target[i]))
                target.RemoveAt(i);

        for (int i = 0; i < desired.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], desired[i]))
                continue;

            int existing = target.IndexOf(desired[i]);
            if (existing >= 0)
                target.Move(existing, i);
            else
                target.Insert(i, desired[i]);
        }
    }

    /// <summary>
    /// Captures the selection before awaiting, so the message names that process even if the
    /// selection changes meanwhile. Success and NotFound both refresh so the list drops the
    /// process.
    /// </summary>
    public async Task<TerminateResult> TerminateSelectedAsync()
    {
        if (SelectedProcess is not { } process)
            return TerminateResult.NotFound;

        // Termination runs on a worker thread; ProcessActions decides whether the process counts
        // as protected or access is denied.
        var result = await Task.Run(() => ProcessActions.Terminate(process.Key, process.ImageName));
        switch (result)
        {
            case TerminateResult.Success:
                ShowMessage("Processus terminé", Loc.F($"« {process.DisplayName} » a été arrêté."), InfoBarSeverity.Success);
                IsPaused = false;
                await RefreshAsync();
                break;
            case TerminateResult.Protected:
                ShowMessage("Processus protégé", "Ce processus est vital pour Windows : Zenvorix refuse de l'arrêter.", InfoBarSeverity.Warning);
                break;
            case TerminateResult.AccessDenied:
                ShowMessage("Accès refusé", "Ce processus appartient au système ou à un autre utilisateur. Relancez Zenvorix en administrateur pour l'arrêter.", InfoBarSeverity.Error, offerElevation: true);
                break;
            case TerminateResult.NotFound:
                ShowMessage("Processus introuvable", "Il s'est probablement déjà fermé.", InfoBarSeverity.Informational);
                await RefreshAsync();
                break;
            default:
                ShowMessage("Échec", "Windows n'a pas pu arrêter ce processus.", InfoBarSeverity.Error);
                break;
        }
        return result;
    }

    /// <summary>
    /// Loads icons one after another and assigns each one as soon as it is ready.
    /// </summary>
    static async Task LoadIconsAsync(IReadOnlyList<ProcessItem> items)
    {
        foreach (var item in items)
            item.Icon = await IconCache.GetAsync(item.Path, size: 32);
    }

    /// <summary>
    /// Reads entries off the dispatcher thread, rebuilds StartupItems and flags re-enabled entries.
    /// IsStartupLoading is cleared before the icons load, so the list appears first.
    /// </summary>
    public async Task LoadStartupAsync()
    {
        IsStartupLoading = true;
        var entries = await Task.Run(StartupService.GetEntries);
        // Keys are compared case-insensitively, matching how RememberChoice removes them.
        var remembered = AppSettings.Current.StartupDisabledByUser.ToHashSet(StringComparer.OrdinalIgnoreCase);

        StartupItems.Clear();
        foreach (var entry in entries)
        {
            var item = new StartupItem(entry);
            // A remembered key means the user disabled this entry. If it is enabled again,
            // something outside Zenvorix switched it back on.
            item.ReEnabled = item.IsEnabled && remembered.Contains(item.Key);
            if (item.ReEnabled)
                AppLog.Info("Démarrage « " + item.Name + " » réactivé par le logiciel lui-même.");
            StartupItems.Add(item);
        }

        UpdateStartupSummary();
        IsStartupLoading = false;

        // Iterates over a snapshot because StartupItems can be cleared and refilled by another
        // call during the awaits.
        foreach (var item in StartupItems.ToList())
            item.Icon = await IconCache.GetAsync(item.Entry.IconPath, size: 32);
    }

    /// <summary>
    /// Item state, the saved choice and the summary change only on Success; otherwise it shows a
    /// message, returns false and leaves item.IsEnabled as it was.
    /// </summary>
    public async Task<bool> SetStartupEnabledAsync(StartupItem item, bool enabled)
    {
        var result = await Task.Run(() => StartupService.SetEnabled(item.Entry, enabled));
        switch (result)
        {
            case StartupChangeResult.Success:
                item.IsEnabled = enabled;
                item.ReEnabled = false;
                RememberChoice(item.Key, enabled);
                UpdateStartupSummary();
                return true;
            case StartupChangeResult.AccessDenied:
                ShowMessage("Droits administrateur requis", Loc.F($"« {item.Name} » est configuré pour tous les utilisateurs. Relancez Zenvorix en administrateur pour le modifier."), InfoBarSeverity.Warning, offerElevation: true);
                return false;
            default:
                ShowMessage("Échec", Loc.F($"Impossible de modifier « {item.Name} »."), InfoBarSeverity.Error);
                return false;
        }
    }

    /// <summary>
    /// Drops every case-insensitive match first, so a key is stored at most once; it is added back
    /// only when disabling, and settings are saved on every call.
    /// </summary>
    static void RememberChoice(string key, bool enabled)
    {
        var remembered = AppSettings.Current.StartupDisabledByUser;
        remembered.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (!enabled)
            remembered.Add(key);
        AppSettings.Current.Save();
    }

    void UpdateStartupSummary()
    {
        var enabled = StartupItems.Count(i => i.IsEnabled);
        var reEnabledCount = StartupItems.Count(i => i.ReEnabled);
        // With 8 items, 5 enabled and 1 re-enabled, this builds "8 programmes · 5 activés · 3
        // désactivés · 1 réactivé(s) tout seul(s)" before Loc.F processing.
        StartupSummary = Loc.F($"{StartupItems.Count} programmes · {enabled} activés · {StartupItems.Count - enabled} désactivés")
                         + (reEnabledCount > 0 ? Loc.F($" · {reEnabledCount} réactivé(s) tout seul(s)") : "");
    }

    // --- Messages ------------------------------------------------------------

    public void ShowMessage(string title, string text, InfoBarSeverity severity, bool offerElevation = false)
    {
        // Title, text, severity and elevation offer are set before IsMessageOpen, so the bar opens
        // with the new content.
        MessageTitle = title;
        MessageText = text;
        MessageSeverity = severity;
        // The elevation offer is hidden when Zenvorix already runs as administrator.
        IsElevationOffered = offerElevation && !Elevation.IsElevated;
        IsMessageOpen = true;
    }
}
