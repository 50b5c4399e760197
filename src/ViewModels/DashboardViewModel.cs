/*
 * Holds the dashboard's bindable state: a PC summary read once, live CPU, memory, GPU, disk,
 * network and process figures, and the progress of the maintenance steps. Start creates or reuses
 * a one-second dispatcher timer whose ticks call RefreshAsync, which samples on a worker thread
 * and then writes the properties back after the await. Start also loads the summary and restore
 * points, and subscribes to MaintenancePlan.Changed so the steps are recomputed. Stop halts and
 * drops the timer and unsubscribes. Chart histories live in private lists and are exposed only as
 * copies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Zenvorix.Models;
using Zenvorix.Services;
using Zenvorix.Services.Tools;
using System.IO;

namespace Zenvorix.ViewModels;

/// <summary>
/// État de l'écran de bord : résumé du PC et mesures en direct.
/// Les capteurs sont interrogés chaque seconde tant que l'écran est affiché.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Samples kept per chart; at one tick per second this covers about the last minute.
    /// </summary>
    private const int HistoryLength = 60;

    private readonly PerformanceMonitor _performance = new();
    private readonly ProcessMonitor _processes = new();
    /// <summary>
    /// Private working buffers that Push appends to, while the bound History properties receive
    /// copies of them.
    /// </summary>
    private readonly List<double> _cpuHistory = [];
    private readonly List<double> _memoryHistory = [];
    private readonly List<double> _gpuHistory = [];

    /// <summary>
    /// Null until Start; Stop resets it so the next Start builds a fresh timer and attaches OnTick
    /// again.
    /// </summary>
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Set while a refresh is running, so a tick that arrives during a slow sample is skipped
    /// instead of starting a second overlapping refresh.
    /// </summary>
    private bool _busy;

    [ObservableProperty] public partial double CpuPercent { get; set; }
    [ObservableProperty] public partial string CpuText { get; set; } = "—";
    [ObservableProperty] public partial double MemoryPercent { get; set; }
    [ObservableProperty] public partial string MemoryText { get; set; } = "—";
    [ObservableProperty] public partial string MemoryDetail { get; set; } = "";
    [ObservableProperty] public partial string GpuText { get; set; } = "—";
    [ObservableProperty] public partial string GpuDetail { get; set; } = "";
    [ObservableProperty] public partial IReadOnlyList<double> GpuHistory { get; set; } = Array.Empty<double>();

    /// <summary>Disque système.</summary>
    [ObservableProperty] public partial double DiskPercent { get; set; }
    [ObservableProperty] public partial string DiskText { get; set; } = "—";
    [ObservableProperty] public partial string DiskDetail { get; set; } = "";

    [ObservableProperty] public partial string DownloadText { get; set; } = "—";
    [ObservableProperty] public partial string UploadText { get; set; } = "—";
    [ObservableProperty] public partial string UptimeText { get; set; } = "—";
    [ObservableProperty] public partial string ProcessCountText { get; set; } = "—";
    [ObservableProperty] public partial IReadOnlyList<double> CpuHistory { get; set; } = Array.Empty<double>();
    [ObservableProperty] public partial IReadOnlyList<double> MemoryHistory { get; set; } = Array.Empty<double>();
    [ObservableProperty] public partial IReadOnlyList<TopProcess> TopProcesses { get; set; } = Array.Empty<TopProcess>();

    [ObservableProperty] public partial bool IsSummaryLoading { get; set; } = true;
    [ObservableProperty] public partial string MachineName { get; set; } = "";
    [ObservableProperty] public partial string OperatingSystem { get; set; } = "";
    [ObservableProperty] public partial string Processor { get; set; } = "";
    [ObservableProperty] public partial string Graphics { get; set; } = "";
    [ObservableProperty] public partial string Memory { get; set; } = "";
    [ObservableProperty] public partial string Storage { get; set; } = "";

    /// <summary>Toutes les étapes d'entretien sont faites.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInProgress))]
    public partial bool IsMaintained { get; set; } = false;
    /// <summary>
    /// Raised through the NotifyPropertyChangedFor attribute on IsMaintained, since it has no
    /// backing field of its own.
    /// </summary>
    public bool IsInProgress => !IsMaintained;

    /// <summary>Les étapes d'entretien et où en est chacune.</summary>
    public IReadOnlyList<MaintenanceStepItem> Steps { get; } = MaintenancePlan.Steps
        .Select((step, i) => new MaintenanceStepItem(step, i + 1)).ToList();

    /// <summary>Récapitulatif sous les étapes, quand l'avancement n'en dit pas assez.</summary>
    [ObservableProperty] public partial string MaintenanceTitle { get; set; } = "Entretien du PC";
    [ObservableProperty] public partial string MaintenanceDetail { get; set; } = "";
    [ObservableProperty] public partial double MaintenanceProgress { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidated))]
    public partial string ValidatedText { get; set; } = "";
    /// <summary>
    /// Change notification comes from the attribute on ValidatedText.
    /// </summary>
    public bool HasValidated => ValidatedText.Length > 0;

    /// <summary>Démarre les interrogations. À appeler quand l'écran est affiché.</summary>
    public void Start()
    {
        // The ??= reuses a timer left by an earlier Start; OnTick is attached only inside
        // CreateTimer.
        _timer ??= CreateTimer();
        _timer.Start();
        // These tasks are not awaited, so Start returns at once and the first sample appears
        // without waiting a full second.
        RefreshAsync();
        LoadSummaryAsync();
        MaintenancePlan.Changed += OnMaintenanceChanged;
        // Called directly so the steps show the plan's current state before any Changed event
        // fires.
        RefreshSteps();
        LoadRestorePointAsync();
    }

    /// <summary>Arrête les interrogations. À appeler quand on quitte l'écran.</summary>
    public void Stop()
    {
        if (_timer is not null)
        {
            _timer.Stop();
            // Detached because a later Start creates a new timer and attaches the handler to that
            // one.
            _timer.Tick -= OnTick;
            _timer = null;
        }
        MaintenancePlan.Changed -= OnMaintenanceChanged;
    }

    private void OnTick(DispatcherQueueTimer sender, object args) => RefreshAsync();

    private void OnMaintenanceChanged(object? sender, EventArgs e) => RefreshSteps();

    private async Task LoadRestorePointAsync()
    {
        // Restore points are read on the thread pool, and the newest creation time is stored on
        // the plan before the steps are recomputed against it.
        var points = await Task.Run(ToolsService.GetRestorePoints);
        MaintenancePlan.LatestRestorePoint = points.Select(p => p.Created).Max();
        RefreshSteps();
    }

    /// <summary>
    /// Met à jour l'état de chaque étape, la dernière validation et le récapitulatif.
    /// </summary>
    private void RefreshSteps()
    {
        // The first step in plan order with no completion time. Only that step is refreshed as the
        // current one, and it is null once every step is done.
        var next = Steps.FirstOrDefault(s => MaintenancePlan.DoneAt(s.Step) is null);
        foreach (var step in Steps)
            step.Refresh(step == next);

        var last = MaintenancePlan.LastValidated;
        // For example, a step validated 90 seconds ago shows its title plus the next step's title
        // if one exists. The two-minute window is only checked when this method runs, so the text
        // stays until a later call.
        ValidatedText = last is { } v && DateTime.Now - v.When < TimeSpan.FromMinutes(2)
            ? Loc.F($"Étape validée : {v.Step.Title}") + (next is null ? "" : Loc.F($" · Suivante : {next.Title}"))
            : "";

        var done = Steps.Count(s => s.State == StepState.Done);
        // With 3 of 4 steps done this gives 75.
        MaintenanceProgress = 100.0 * done / Steps.Count;
        IsMaintained = done == Steps.Count;

        if (IsMaintained)
        {
            // The due date follows from the oldest completion. For example, done 10 days ago with
            // a 30-day Validity gives 20 days. Dates are compared by calendar day, and a past due
            // date is clamped to 0, which shows "today".
            var oldestDone = Steps.Min(s => MaintenancePlan.DoneAt(s.Step)!.Value);
            var due = oldestDone + MaintenancePlan.Validity;
            var inDays = Math.Max(0, (due.Date - DateTime.Today).Days);
            MaintenanceTitle = "Votre PC est entretenu";
            MaintenanceDetail = inDays == 0
                ? "Prochain entretien aujourd'hui"
                : Loc.F($"Prochain entretien dans {inDays} jours");
        }
        else
        {
            MaintenanceTitle = "Entretien du PC";
            // "s" is added only when more than one step is done, so 0 and 1 stay singular.
            MaintenanceDetail = Loc.F($"{done} étape{(done > 1 ? "s" : "")} sur {Steps.Count}");
        }
    }

    private DispatcherQueueTimer CreateTimer()
    {
        // Ties the timer to the calling thread's queue, so Start must run on a thread that has one
        // and ticks arrive there.
        var queue = DispatcherQueue.GetForCurrentThread();
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += OnTick;
        return timer;
    }

    /// <summary>Résumé du PC, lu une fois. Les appareils réseau virtuels sont masqués.</summary>
    private async Task LoadSummaryAsync()
    {
        var report = await SystemInfoService.GetReportAsync();
        var summary = report.Summary;
        MachineName = summary.MachineName;
        OperatingSystem = summary.OperatingSystem;
        Processor = summary.Processor;
        Graphics = summary.Graphics;
        Memory = summary.Memory;
        Storage = summary.Storage;
        // Cleared only after every summary property is set.
        IsSummaryLoading = false;
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Les requêtes système bloquent un peu : on les fait hors du thread d'interface.
            var (sample, gpu, top, processCount, disk) = await Task.Run(() =>
            {
                // Everything in this lambda runs on the thread pool and only returns values. All
                // property writes happen after the await.
                var cpuMemory = _performance.Sample();
                var gpuNow = GpuMonitor.Shared.Sample();
                var processes = _processes.Sample();
                // Keeps the five busiest processes by CPU, with ties broken by private working
                // set. Each uses the resolver's description when it has one, else the image name.
                var topNow = processes
                    .OrderByDescending(p => p.CpuPercent)
                    .ThenByDescending(p => p.PrivateWorkingSet)
                    .Take(5)
                    .Select(p => new TopProcess(
                        ProcessInfoResolver.Get(p.Key).Description ?? p.ImageName,
                        Helpers.Format.PercentPrecise(p.CpuPercent),
                        Helpers.Format.Bytes(p.PrivateWorkingSet)))
                    .ToList();
                return (cpuMemory, gpuNow, topNow, processes.Count, ReadSystemDrive());
            });

            // When no GPU sample is available, GpuText and GpuHistory keep their previous values
            // and only the detail changes.
            if (gpu is null)
            {
                GpuDetail = "Mesure indisponible sur ce PC";
            }
            else
            {
                GpuText = Helpers.Format.Percent(gpu.UsagePercent);
                // A total of 0 means the total is unknown, so only the used amount is shown.
                var memory = gpu.MemoryTotal > 0
                    ? Loc.F($"{Helpers.Format.Bytes(gpu.MemoryUsed)} sur {Helpers.Format.Bytes(gpu.MemoryTotal, 0)}")
                    : Loc.F($"{Helpers.Format.Bytes(gpu.MemoryUsed)} utilisés");
                // Temperature is appended only when the sample carries one.
                GpuDetail = gpu.Temperature is { } c ? $"{memory} · {c} °C" : memory;
                GpuHistory = Push(_gpuHistory, gpu.UsagePercent);
            }

            CpuPercent = sample.CpuPercent;
            CpuText = Helpers.Format.Percent(sample.CpuPercent);

            MemoryPercent = sample.MemoryPercent;
            MemoryText = Helpers.Format.Percent(sample.MemoryPercent);
            MemoryDetail = Loc.F($"{Helpers.Format.Bytes(sample.MemoryUsed)} sur {Helpers.Format.Bytes(sample.MemoryTotal)}");

            DownloadText = Helpers.Format.Speed(sample.DownloadBytesPerSecond);
            UploadText = Helpers.Format.Speed(sample.UploadBytesPerSecond);
            UptimeText = Helpers.Format.Duration(sample.Uptime);

            ProcessCountText = processCount.ToString();
            TopProcesses = top;

            // Omis s'il n'a pas pu être lu : l'ancien pourcentage reste alors à l'écran.
            if (disk is { } d)
            {
                DiskPercent = d.Percent;
                DiskText = Helpers.Format.Percent(d.Percent);
                DiskDetail = Loc.F($"{Helpers.Format.Bytes(d.Free)} libres sur {Helpers.Format.Bytes(d.Total)}");
            }

            // The CPU and memory histories get one point per completed refresh. A refresh skipped
            // by the _busy guard adds nothing.
            CpuHistory = Push(_cpuHistory, sample.CpuPercent);
            MemoryHistory = Push(_memoryHistory, sample.MemoryPercent);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// For example, a list already holding 60 values gets a 61st, drops the oldest and is back at
    /// 60. The caller receives a new copy, so the bound property changes reference on each push.
    /// </summary>
    private static IReadOnlyList<double> Push(List<double> history, double value)
    {
        history.Add(value);
        if (history.Count > HistoryLength)
            history.RemoveAt(0);
        return [.. history];
    }

    /// <summary>État du disque système : pourcentage occupé, reste libre, taille.</summary>
    private static (double Percent, long Free, long Total)? ReadSystemDrive()
    {
        // An IOException while reading the drive yields null, and the caller then keeps the
        // previous disk figures.
        try
        {
            // The root of the system directory, such as "C:\\". The literal is used only if
            // GetPathRoot returns null.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            // Returning null for a drive that is not ready or has zero size also prevents a
            // division by zero below.
            if (!drive.IsReady || drive.TotalSize == 0) return null;
            var used = drive.TotalSize - drive.TotalFreeSpace;
            // The percentage uses TotalFreeSpace, while Free reports AvailableFreeSpace, which can
            // be smaller under per-user quotas. For example, 500 GB total with 200 GB free gives
            // 60.
            return (100.0 * used / drive.TotalSize, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (IOException) { return null; }
    }
}
