/*
 * View model for a memory page. A one-second dispatcher timer calls RefreshAsync, which reads a
 * memory breakdown and samples processes on a thread-pool thread. Back on the calling thread, it
 * applies formatted texts, proportional star widths and a list of the eight largest consumers. The
 * Watch properties read and write AppSettings.Current.MemoryWatch directly and persist through
 * SaveWatch. The purge and trim commands go through RunAction, which sets IsWorking, fills the
 * message bar from the action's result and refreshes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.ViewModels;

public sealed partial class MemoryViewModel : ObservableObject
{
    /// <summary>
    /// One instance serves every refresh and is only used inside the Task.Run body, which the _busy
    /// flag keeps from overlapping.
    /// </summary>
    readonly ProcessMonitor _processes = new();

    [ObservableProperty] private string usedPercentText = "—";
    [ObservableProperty] private string usedText = "";
    [ObservableProperty] private string programsText = "—";
    [ObservableProperty] private string compressedText = "—";
    [ObservableProperty] private string modifiedText = "—";
    [ObservableProperty] private string standbyText = "—";
    [ObservableProperty] private string freeText = "—";
    [ObservableProperty] private string commitText = "—";

    [ObservableProperty] private GridLength programsWidth = new(0, GridUnitType.Star);
    [ObservableProperty] private GridLength compressedWidth = new(0, GridUnitType.Star);
    [ObservableProperty] private GridLength modifiedWidth = new(0, GridUnitType.Star);
    [ObservableProperty] private GridLength standbyWidth = new(0, GridUnitType.Star);
    /// <summary>
    /// Free starts at one star while the others are zero, so the bar shows a single free segment
    /// until the first refresh.
    /// </summary>
    [ObservableProperty] private GridLength freeWidth = new(1, GridUnitType.Star);

    [ObservableProperty] private IReadOnlyList<MemoryConsumer> consumers = Array.Empty<MemoryConsumer>();

    [ObservableProperty]
    private bool isWorking;

    /// <summary>
    /// There is no backing field, so OnIsWorkingChanged raises the change notification for this
    /// property.
    /// </summary>
    public bool IsIdle => !IsWorking;

    [ObservableProperty]
    private bool isMessageOpen;

    [ObservableProperty]
    private string messageTitle = "";

    [ObservableProperty]
    private string messageText = "";

    [ObservableProperty]
    private InfoBarSeverity messageSeverity = InfoBarSeverity.Informational;

    // ----- Surveillance de la mémoire -----

    static MemoryWatchSettings Watch => AppSettings.Current.MemoryWatch;

    public bool WatchEnabled
    {
        get => Watch.Enabled;
        set
        {
            if (Watch.Enabled == value) return;
            Watch.Enabled = value;
            SaveWatch();
        }
    }

    public double WatchThreshold
    {
        get => Watch.Threshold;
        set
        {
            // The threshold is stored as an int, so a slider value of 84.6 becomes 85; a value
            // that rounds to the stored one is ignored without saving.
            var rounded = (int)Math.Round(value);
            if (Watch.Threshold == rounded) return;
            Watch.Threshold = rounded;
            SaveWatch();
            OnPropertyChanged(nameof(WatchThresholdText));
        }
    }

    public string WatchThresholdText => $"{Watch.Threshold} %";

    public int WatchActionIndex
    {
        get => (int)Watch.Action;
        set
        {
            // A negative index is dropped without saving; any other value is cast to
            // MemoryWatchAction without a range check.
            if ((int)Watch.Action == value || value < 0) return;
            Watch.Action = (MemoryWatchAction)value;
            SaveWatch();
        }
    }

    public bool WatchAutomatic
    {
        get => Watch.Mode == MemoryWatchMode.Automatic;
        set
        {
            var mode = value ? MemoryWatchMode.Automatic : MemoryWatchMode.Propose;
            if (Watch.Mode == mode) return;
            Watch.Mode = mode;
            SaveWatch();
        }
    }

    public string WatchSummary => Watch.Enabled
        ? Watch.Mode == MemoryWatchMode.Automatic
            ? Loc.F($"Au-delà de {Watch.Threshold} % pendant 15 secondes, Zenvorix va {MemoryWatcher.Describe(Watch.Action)} automatiquement (au plus une fois toutes les 10 minutes).")
            : Loc.F($"Au-delà de {Watch.Threshold} % pendant 15 secondes, une notification vous proposera de {MemoryWatcher.Describe(Watch.Action)} (au plus une fois toutes les 10 minutes).")
        : "Surveillance désactivée.";

    /// <summary>
    /// Saves the whole settings object but notifies only WatchEnabled and WatchSummary, so the
    /// threshold setter raises WatchThresholdText itself.
    /// </summary>
    void SaveWatch()
    {
        AppSettings.Current.Save();
        OnPropertyChanged(nameof(WatchEnabled));
        OnPropertyChanged(nameof(WatchSummary));
        AppLog.Info(
            $"Surveillance mémoire : activée={Watch.Enabled}, seuil={Watch.Threshold} %, " +
            $"action={Watch.Action}, mode={Watch.Mode}.");
    }

    DispatcherQueueTimer? _timer;
    bool _busy;

    public void Start()
    {
        if (_timer is null)
        {
            // Start must run on a thread with a dispatcher queue; the timer is built once and
            // reused by later Start calls until Stop discards it.
            _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += OnTick;
        }
        _timer.Start();
        // Refreshes immediately so the page fills without waiting for the first tick.
        _ = RefreshAsync();
    }

    public void Stop()
    {
        if (_timer is null) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }

    void OnTick(DispatcherQueueTimer sender, object args) => _ = RefreshAsync();

    async Task RefreshAsync()
    {
        // A tick that arrives while a refresh is still awaiting is skipped, so slow reads do not
        // pile up.
        if (_busy) return;
        _busy = true;
        try
        {
            var (m, consumers) = await Task.Run(() =>
            {
                var memory = MemoryService.Read();

                // Les applications en cours d'exécution. Plusieurs processus
                // pouvant appartenir à la même application, on les regroupe
                // par leur description.
                var processes = _processes.Sample()
                    .Where(p => p.ImageName != "Memory Compression");

                // Processes are grouped by description, or by image name when there is none. Three
                // processes of 100, 50 and 30 MB under one description become one entry of 180 MB
                // labelled with "(3 processus)". On a 16 GB machine that entry is about 1.1 %.
                var grouped = processes
                    .GroupBy(p => ProcessInfoResolver.Get(p.Key).Description ?? p.ImageName)
                    .Select(g => (Name: g.Key, Count: g.Count(), Bytes: g.Sum(p => p.PrivateWorkingSet)))
                    .OrderByDescending(g => g.Bytes)
                    .Take(8)
                    .Select(g => new MemoryConsumer(
                        g.Count > 1 ? Loc.F($"{g.Name} ({g.Count} processus)") : g.Name,
                        Format.Bytes(g.Bytes, 1),
                        memory.Total == 0 ? 0 : 100.0 * g.Bytes / memory.Total))
                    .ToList();

                return (memory, grouped);
            });

            // These assignments run after the await, on the context that started the refresh.
            Apply(m);
            Consumers = consumers;
        }
        finally
        {
            _busy = false;
        }
    }

    void Apply(MemoryBreakdown m)
    {
        // The guard avoids an unsigned underflow. For example, 8 GB in use with 1 GB compressed
        // and 0.5 GB modified gives 6.5 GB for programs; if in use is not above their sum, the
        // whole in-use value is shown.
        var programs = m.InUse > m.Compressed + m.Modified ? m.InUse - m.Compressed - m.Modified : m.InUse;

        // A zero total shows a dash instead of dividing by zero.
        UsedPercentText = m.Total == 0 ? "—" : Format.Percent(100.0 * m.InUse / m.Total);
        UsedText = Loc.F($"{Format.Bytes(m.InUse, 1)} utilisés sur {Format.Bytes(m.Total, 1)}");
        ProgramsText = Format.Bytes(programs, 1);
        CompressedText = Format.Bytes(m.Compressed, 1);
        ModifiedText = Format.Bytes(m.Modified, 1);
        StandbyText = Format.Bytes(m.Standby, 1);
        FreeText = Format.Bytes(m.Free, 1);
        CommitText = Loc.F($"{Format.Bytes(m.CommitUsed, 1)} sur {Format.Bytes(m.CommitLimit, 1)}");

        ProgramsWidth = Star(programs);
        CompressedWidth = Star(m.Compressed);
        ModifiedWidth = Star(m.Modified);
        StandbyWidth = Star(m.Standby);
        FreeWidth = Star(m.Free);
    }

    // Un mégaoctet pour une étoile : du relatif, sans valeur nulle (une
    // largeur nulle n'a plus de forme à animer, mais l'endroit reste visible).
    static GridLength Star(ulong bytes) =>
        new(Math.Max(0.0001, bytes / (1024.0 * 1024.0)), GridUnitType.Star);

    public async Task PurgeStandbyAsync()
    {
        // Only a successful standby purge is recorded in the maintenance plan; trimming is not
        // recorded.
        if (await RunAction("Cache mémoire", MemoryService.PurgeStandbyList))
            MaintenancePlan.Record("memory");
    }

    public Task TrimProgramsAsync() =>
        RunAction("Mémoire des programmes", MemoryService.TrimBackgroundProcesses);

    /// <summary>
    /// Returns the action's Success flag. If the action throws, IsWorking is still reset, but the
    /// exception propagates and no message is shown.
    /// </summary>
    async Task<bool> RunAction(string title, Func<MemoryActionResult> action)
    {
        IsWorking = true;
        try
        {
            var result = await Task.Run(action);

            MessageTitle = title;
            MessageText = result.Success
                ? Loc.F($"{result.Message} {Format.Bytes(result.FreedBytes, 1)} rendus disponibles.")
                : result.Message;
            MessageSeverity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            IsMessageOpen = true;

            // This refresh is skipped if a timer refresh is already running, so the figures may
            // update on the next tick instead.
            await RefreshAsync();
            return result.Success;
        }
        finally
        {
            IsWorking = false;
        }
    }

    partial void OnIsWorkingChanged(bool value) => OnPropertyChanged(nameof(IsIdle));
}
