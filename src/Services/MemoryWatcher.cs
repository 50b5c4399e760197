namespace Zenvorix.Services;

/// <summary>
/// Surveillance de la mémoire, active tant que le programme tourne : relit
/// <see cref="AppSettings.MemoryWatch"/> à chaque relevé, si bien qu'un réglage changé sur la page
/// agit aussitôt. Au-delà du seuil pendant 15 secondes, elle lance l'action choisie (mode
/// automatique) ou la propose (<c>propose(texte, action)</c>), au plus une fois toutes les 10 minutes.
/// </summary>
public sealed class MemoryWatcher : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan Sustain = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    private readonly Action<string, Action> _propose;
    private readonly CancellationTokenSource _stop = new();
    private readonly Trigger _trigger = new();

    public MemoryWatcher(Action<string, Action> propose)
    {
        _propose = propose;
        // Sur un fil du pool, hors du contexte de l'interface : les relevés ne passent jamais par elle.
        _ = Task.Run(() => WatchAsync(_stop.Token));
    }

    /// <summary>Ce que fait l'action, à placer après « Zenvorix va » ou « vous proposera de ».</summary>
    public static string Describe(MemoryWatchAction action) => action switch
    {
        MemoryWatchAction.TrimPrograms => Loc.T("alléger les programmes en arrière-plan"),
        MemoryWatchAction.Both => Loc.T("vider le cache mémoire et alléger les programmes en arrière-plan"),
        _ => Loc.T("vider le cache mémoire"),
    };

    private async Task WatchAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Period);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                Tick();
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        try
        {
            var watch = AppSettings.Current.MemoryWatch;
            // Surveillance coupée : rien à relever.
            if (!watch.Enabled)
            {
                _trigger.Observe(false, 0, watch.Threshold, DateTime.UtcNow);
                return;
            }
            var memory = MemoryService.Read();
            var percent = memory.Total == 0 ? 0 : 100.0 * memory.InUse / memory.Total;
            if (!_trigger.Observe(true, percent, watch.Threshold, DateTime.UtcNow)) return;

            var action = watch.Action;
            if (watch.Mode == MemoryWatchMode.Automatic)
            {
                AppLog.Info($"Surveillance mémoire : {percent:0} % depuis 15 s, action automatique {action}.");
                Run(action);
            }
            else
            {
                _propose(Loc.F($"La mémoire est utilisée à {percent:0} % depuis 15 secondes : Zenvorix vous propose de {Describe(action)}."),
                    () => Task.Run(() => Run(action)));
            }
        }
        catch (Exception ex)
        {
            // Un relevé raté ne doit jamais arrêter la surveillance.
            AppLog.Error("Surveillance de la mémoire", ex);
        }
    }

    /// <summary>
    /// La règle de déclenchement, relevé après relevé : <see cref="Observe"/> est vrai quand la
    /// mémoire est au-dessus du seuil depuis <see cref="Sustain"/> et que le dernier déclenchement
    /// date d'au moins <see cref="Cooldown"/>. Un relevé sous le seuil ou une surveillance coupée
    /// remet l'attente à zéro ; après un déclenchement, il faut de nouveau 15 secondes au-dessus.
    /// </summary>
    internal sealed class Trigger
    {
        private DateTime? _aboveSince;
        private DateTime? _lastFired;

        public bool Observe(bool enabled, double percent, int threshold, DateTime now)
        {
            if (!enabled || percent <= threshold)
            {
                _aboveSince = null;
                return false;
            }
            _aboveSince ??= now;
            if (now - _aboveSince < Sustain || now - _lastFired < Cooldown) return false;
            _aboveSince = null;
            _lastFired = now;
            return true;
        }
    }

    private static void Run(MemoryWatchAction action)
    {
        try
        {
            if (action is MemoryWatchAction.PurgeCache or MemoryWatchAction.Both)
                Report(MemoryService.PurgeStandbyList());
            if (action is MemoryWatchAction.TrimPrograms or MemoryWatchAction.Both)
                Report(MemoryService.TrimBackgroundProcesses());
        }
        catch (Exception ex)
        {
            AppLog.Error("Action de la surveillance mémoire", ex);
        }
    }

    private static void Report(MemoryActionResult result) =>
        AppLog.Info($"Surveillance mémoire : {result.Message} ({result.FreedBytes} octets libérés).");

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
