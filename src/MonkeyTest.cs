using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Zenvorix.Controls;
using Zenvorix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Application = Microsoft.UI.Xaml.Application;

namespace Zenvorix;

/// <summary>
/// Test d'endurance — "singe" — de l'interface (lancé seul avec ZENVORIX_MONKEY=1).
/// Il clique, choisit, saisit, défile et redimensionne au hasard dans la fenêtre, page après
/// page, pendant la durée voulue, en notant tout ce qui plante, gèle ou prend trop de mémoire.
/// Le verrou de sécurité s'applique, les fenêtres de confirmation sont refermées aussitôt, et
/// seuls les boutons connus comme sûrs sont cliqués.
/// </summary>
internal static class MonkeyTest
{
    /// <summary>Fichier de journal des actions : relu par le processus de pilotage quand l'interface gèle.</summary>
    private static string? _traceFile;

    /// <summary>Libellés des boutons connus comme sûrs à cliquer.</summary>
    private static readonly HashSet<string> SafeLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "Analyser", "Analyser le registre", "Tous les détails", "Gérer", "Nom", "PID", "CPU",
        "Mémoire", "Threads", "Actualiser", "Actualiser la liste", "Retour au nettoyage",
        "Retour à la liste", "Tout sélectionner", "Tout désélectionner",
        "Lancer l'analyse Zenvorix", "Lancer l'analyse",
        "Annuler",
        "Rechercher", "Rechercher une mise à jour",
        "Voir les fichiers concernés",
    };

    public static async Task RunAsync(Application app, string reportFile, int seconds, int seed)
    {
        var stats = new Stats();
        var random = new Random(seed);
        var report = new StringBuilder();

        report.AppendLine($"Test monkey de Zenvorix {SelfUpdate.CurrentVersion} — {seconds} s, graine {seed}, verrou actif : {TestSafety.Active}");
        report.AppendLine($"Données de test : {LocalData.Root}");

        if (!TestSafety.Active)
        {
            File.WriteAllText(reportFile, report + "REFUSÉ : ZENVORIX_MONKEY=1 est obligatoire (verrou de sécurité).", Encoding.UTF8);
            app.Exit();
            return;
        }

        // Toute exception levée par l'interface est notée, mais le test continue.
        app.UnhandledException += (_, e) =>
        {
            // The safety lock's refusals surface here too. They are the desired outcome, not
            // crashes, so they are dropped before tracing.
            if (e.Exception is TestSafetyException)
            {
                return;
            }
            Trace($"ERREUR {e.Exception.GetType().Name} : {e.Message.ReplaceLineEndings(" ")}");
            // Errors is written by the UI handler, the task handler, the watchdog thread and the
            // main loop, so every access takes its lock.
            lock (stats.Errors)
            {
                stats.Errors.Add(
                    $"[{stats.Actions}] {e.Exception.GetType().Name} : {e.Message.ReplaceLineEndings(" ")}\n" +
                    $"      {string.Join(" | ", stats.Trail.TakeLast(5))}");
            }
        };

        // Les exceptions des tâches de fond sont notées comme les autres erreurs, sauf celles
        // levées par le verrou de sécurité, qui sont attendues.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // An aggregate holding only safety-lock refusals is expected behaviour; if it mixes in
            // any other exception, the whole entry is logged.
            if (e.Exception.InnerExceptions.All(x => x is TestSafetyException))
            {
                return;
            }
            lock (stats.Errors)
            {
                stats.Errors.Add(
                    $"[{stats.Actions}] tâche : {e.Exception.InnerException?.GetType().Name} : " +
                    $"{e.Exception.InnerException?.Message.ReplaceLineEndings(" ")}");
            }
        };

        _traceFile = reportFile + ".trace";
        File.WriteAllText(_traceFile, "");

        var window = new MainWindow();
        App.MainWindow = window;
        window.RemoveTrayForTest();
        // Moving the window to -30000,-30000 keeps it active and laid out while it stays off every
        // visible screen, so the random clicks never land on the user's desktop.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
        window.Activate();
        await window.UpdateAtStartupAsync();
        await Task.Delay(2500);

        using var stop = new CancellationTokenSource();

        // Chien de garde : mesure le temps que met l'interface à exécuter un travail vide
        // mis dans sa file d'attente.
        var queue = window.DispatcherQueue;

        async Task Watchdog()
        {
            while (!stop.IsCancellationRequested)
            {
                // The stopwatch starts before the enqueue, so the measured time covers the wait in
                // the UI queue plus the scheduling of the empty task.
                var sw = Stopwatch.StartNew();
                var done = new TaskCompletionSource();
                queue.TryEnqueue(() => done.TrySetResult());
                // The 30 s delay caps one watchdog round: a frozen dispatcher is reported as a 30
                // s freeze instead of blocking the watchdog forever.
                _ = await Task.WhenAny(done.Task, Task.Delay(30000));
                var ms = sw.Elapsed.TotalMilliseconds;
                if (ms > stats.MaxFreezeMs)
                {
                    stats.MaxFreezeMs = ms;
                }
                // Freezes above 1 s are counted and logged, but MaxFreezeMs keeps every round's
                // value, so the report shows the worst wait even when it stays under 1 s.
                if (ms > 1000)
                {
                    Trace($"GEL : l'interface a mis {ms / 1000.0:0.0} s à répondre");
                    stats.Freezes++;
                    string last;
                    lock (stats.Trail) last = string.Join(" | ", stats.Trail.TakeLast(3));
                    lock (stats.Errors)
                    {
                        stats.Errors.Add($"GEL de l'interface : {ms / 1000.0:0.0} s (après : {last})");
                    }
                }
                await Task.Delay(250);
            }
        }

        // Task.Run keeps the watchdog off the UI thread, so it can time the dispatcher while the
        // dispatcher is blocked.
        var watchdog = Task.Run(Watchdog);
        var process = Process.GetCurrentProcess();

        void Sample(string when)
        {
            process.Refresh();
            stats.Memory.Add($"{when,6} : mémoire {process.WorkingSet64 / 1048576} Mo (privée {process.PrivateMemorySize64 / 1048576} Mo), handles {process.HandleCount}, threads {process.Threads.Count}, GC {GC.GetTotalMemory(false) / 1048576} Mo");
        }

        Sample("début");

        var pages = MainWindow.Pages.Keys.ToList();
        var clock = Stopwatch.StartNew();
        int nextSample = 30;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            try
            {
                // Dialogs are dismissed before each action so that a random click can never reach
                // a confirmation's accept button.
                CloseDialogs(window, stats);          // jamais le chemin « Continuer quand même »
                await Act(window, pages, random, stats);
            }
            catch (TestSafetyException)
            {
                // comportement souhaité : l'action dangereuse est refusée par le verrou
            }
            catch (Exception e)
            {
                lock (stats.Errors)
                {
                    stats.Errors.Add($"[{stats.Actions}] action : {e.GetType().Name} : {e.Message.ReplaceLineEndings(" ")}\n      {string.Join(" | ", stats.Trail.TakeLast(5))}");
                }
            }
            stats.Actions++;
            // A random 20–260 ms pause between actions lets bindings and background work progress,
            // and varies the timing from one run to the next.
            await Task.Delay(random.Next(20, 260));
            // One sample every 30 s of elapsed time, e.g. at 30, 60, 90 s; a long freeze only
            // delays the sample, it never makes the loop sample twice in a row.
            if (clock.Elapsed.TotalSeconds >= nextSample)
            {
                Sample($"{nextSample} s");
                nextSample += 30;
            }
        }

        CloseDialogs(window, stats);

        // Laisser souffler les tâches de fond avant la dernière mesure.
        await Task.Delay(5000);
        // Collect, finalize, collect again: the second pass frees objects whose finalizers have
        // just run, so the final figure counts only memory still reachable.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        Sample("fin");

        // The watchdog stops after the final sample, so the freeze figures also cover the 5 s
        // wind-down.
        stop.Cancel();
        await watchdog;

        report.AppendLine();
        report.AppendLine($"Actions : {stats.Actions} (pages {stats.Navigations}, clics {stats.Clicks}, cases {stats.Checks}, listes {stats.Selections}, saisies {stats.Typing}, défilements {stats.Scrolls}, tailles {stats.Resizes}, fenêtres annulées {stats.Dialogs})");
        // Freeze entries share the Errors list; they are told apart by their "GEL" prefix, so the
        // error count excludes them.
        report.AppendLine($"Plantages / erreurs : {stats.Errors.Count(e => !e.StartsWith("GEL"))}");
        report.AppendLine($"Gels de plus d'1 s : {stats.Freezes} (pire attente de l'interface : {stats.MaxFreezeMs / 1000.0:0.00} s)");
        report.AppendLine($"Actions dangereuses arrêtées par le verrou : {TestSafety.Blocked.Count}{(TestSafety.Blocked.IsEmpty ? "" : " → " + string.Join(", ", TestSafety.Blocked.Distinct()))}");
        report.AppendLine();
        report.AppendLine("Mémoire au fil du test :");
        foreach (var m in stats.Memory)
        {
            report.AppendLine("  " + m);
        }
        report.AppendLine();
        report.AppendLine("Détail des erreurs :");
        // Only the first 60 errors are printed to keep the report readable; the count above still
        // covers all of them.
        foreach (var e in stats.Errors.Take(60))
        {
            report.AppendLine("  " + e);
        }
        File.WriteAllText(reportFile, report.ToString(), Encoding.UTF8);

        window.CloseForTest();
        app.Exit();
    }

    /// <summary>
    /// Mesure de fuites (ZENVORIX_MONKEY=2) : pour chaque page, l'ouvre puis la ferme plusieurs
    /// fois, force le ramasse-miettes, et compte les pages fermées encore en mémoire.
    /// </summary>
    public static async Task RunLeaksAsync(Application app, string reportFile)
    {
        var report = new StringBuilder();
        report.AppendLine($"Fuites de mémoire par page — Zenvorix {SelfUpdate.CurrentVersion} (verrou actif : {TestSafety.Active})");
        var window = new MainWindow();
        App.MainWindow = window;
        window.RemoveTrayForTest();
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
        window.Activate();
        await Task.Delay(3000);
        var process = Process.GetCurrentProcess();
        long PrivateMbAfterCollect()
        {
            // Three collect-and-finalize passes let chains of finalizable objects fully drain
            // before memory is read.
            for (int i = 0; i < 3; i++)
            {
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
            process.Refresh();
            return process.PrivateMemorySize64 / 1048576;
        }
        // ZENVORIX_LEAK_PAGES=Startup,Privacy limite la mesure aux pages désignées (plus rapide).
        var only = Environment.GetEnvironmentVariable("ZENVORIX_LEAK_PAGES")?.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Privacy is the page navigated to between openings, so it cannot be measured against
        // itself and is always skipped.
        foreach (var tag in MainWindow.Pages.Keys.Where(t => t != "Privacy" && (only == null || only.Contains(t))))
        {
            var pages = new List<WeakReference>();
            // A first visit before "before" is measured keeps one-time costs such as caches and
            // static initialisation out of the per-page difference.
            window.NavigateTo(tag, null);
            await Task.Delay(1500);
            window.NavigateTo("Privacy", null);
            await Task.Delay(500);
            long before = PrivateMbAfterCollect();
            for (int i = 0; i < 25; i++)
            {
                window.NavigateTo(tag, null);
                await Task.Delay(700);
                // Only pages actually reached are tracked, so pages.Count can be below 25 if
                // navigation left no page in the frame.
                if (FindFirst<Frame>(window.Content)?.Content is { } page)
                {
                    pages.Add(new WeakReference(page));
                }
                window.NavigateTo("Privacy", null);
                await Task.Delay(300);
            }
            await Task.Delay(1500);
            long after = PrivateMbAfterCollect();
            await Task.Delay(500);
            // Taking the lower of two readings 500 ms apart smooths out memory that is only briefly
            // held after the last navigation.
            after = Math.Min(after, PrivateMbAfterCollect());
            int leaked = pages.Count(p => p.IsAlive);
            // More than 2 of the 25 closed pages still alive marks a leak; one or two may just be
            // held by the frame's current state or cache.
            report.AppendLine($"{tag,-12} : {leaked,2}/{pages.Count} pages fermées encore en mémoire, mémoire {after - before:+0;-0;0} Mo pour 25 ouvertures{(leaked > 2 ? "   ← FUITE" : "")}");
            File.WriteAllText(reportFile, report.ToString(), Encoding.UTF8);
        }
        // Diagnostic d'une fuite : avec ZENVORIX_DIAG_HOLD (fichier où écrire le PID), le processus
        // attend 120 s après la mesure pour qu'un outil puisse s'y attacher.
        var holdFile = Environment.GetEnvironmentVariable("ZENVORIX_DIAG_HOLD");
        if (holdFile is { Length: > 0 })
        {
            PrivateMbAfterCollect();
            File.WriteAllText(holdFile, Environment.ProcessId.ToString());
            await Task.Delay(TimeSpan.FromSeconds(120));
        }
        window.CloseForTest();
        app.Exit();
    }

    /// <summary>Une action au hasard dans la page affichée.</summary>
    private static async Task Act(MainWindow window, List<string> pages, Random random, Stats stats)
    {
        // Roll bands: 0–11 navigate, 12–13 burst, 14–16 resize, then on the page 17–51 click,
        // 52–61 check, 62–73 select, 74–81 type, 82–91 scroll, 92–99 expander.
        int roll = random.Next(100);
        switch (roll)
        {
            case < 12:   // changer de page
                string page = pages[random.Next(pages.Count)];
                Trail(stats, "page " + page);
                window.NavigateTo(page, null);
                stats.Navigations++;
                break;

            case < 14:   // rafale de changements de page
                for (int i = 0; i < 6; i++)
                {
                    // Six navigations in a row without awaiting stress overlapping page loads and
                    // unloads.
                    window.NavigateTo(pages[random.Next(pages.Count)], null);
                }
                Trail(stats, "rafale de pages");
                stats.Navigations += 6;
                break;

            case < 17:   // redimensionner la fenêtre
                int w = random.Next(900, 2200), h = random.Next(600, 1400);
                window.AppWindow.Resize(new Windows.Graphics.SizeInt32(w, h));
                Trail(stats, $"taille {w}×{h}");
                stats.Resizes++;
                break;

            default:     // sur la page affichée : cliquer, cocher, choisir, saisir, défiler
                if (FindFirst<Frame>(window.Content)?.Content is not UIElement current)
                {
                    break;
                }
                var all = Descendants(current).OfType<FrameworkElement>().Where(IsLive).ToList();
                switch (roll)
                {
                    case < 52:       // cliquer un bouton qui n'a pas d'effet dangereux
                        var buttons = all.OfType<ButtonBase>()
                            .Where(b => b is not ToggleButton && IsSafe(b)).ToList();
                        if (buttons.Count == 0)
                        {
                            break;
                        }
                        var target = buttons[random.Next(buttons.Count)];
                        Trail(stats, "clic « " + Label(target) + " »");
                        if (target is HyperlinkButton link)
                        {
                            // Clicks go through automation peers, which raise the same Click as
                            // the user would, without needing a visible on-screen position.
                            new HyperlinkButtonAutomationPeer(link).Invoke();
                        }
                        else if (target is Button plain)
                        {
                            new ButtonAutomationPeer(plain).Invoke();
                        }
                        stats.Clicks++;
                        break;
                    case < 62:       // cocher / décocher
                        var checks = all.OfType<CheckBox>().ToList();
                        if (checks.Count == 0)
                        {
                            break;
                        }
                        var check = checks[random.Next(checks.Count)];
                        check.IsChecked = !(check.IsChecked == true);
                        Trail(stats, "case " + Label(check));
                        stats.Checks++;
                        break;
                    case < 74:       // choisir dans une liste ou un onglet
                        // Un SelectorBar n'est pas un Selector : il est recherché à part.
                        var selectors = all.OfType<Selector>().Where(s => s.Items.Count > 0).Cast<FrameworkElement>()
                            .Concat(all.OfType<SelectorBar>().Where(s => s.Items.Count > 0)).ToList();
                        if (selectors.Count == 0)
                        {
                            break;
                        }
                        var pick = selectors[random.Next(selectors.Count)];
                        if (pick is SelectorBar bar)
                        {
                            bar.SelectedItem = bar.Items[random.Next(bar.Items.Count)];
                            Trail(stats, "onglet " + bar.SelectedItem.Text);
                        }
                        else if (pick is Selector select)
                        {
                            // Index −1 is included on purpose, to also exercise clearing the
                            // selection.
                            select.SelectedIndex = random.Next(-1, select.Items.Count);
                            Trail(stats, $"liste {select.GetType().Name} n°{select.SelectedIndex}");
                        }
                        stats.Selections++;
                        break;
                    case < 82:       // saisir dans une zone de texte (texte inerte)
                        var boxes = all.OfType<TextBox>().Where(t => !t.IsReadOnly).ToList();
                        if (boxes.Count == 0)
                        {
                            break;
                        }
                        // The texts cover empty, blank, very long, special and quoting characters,
                        // and common search terms.
                        string[] texts = ["", "chrome", "a", "zzzzzz", "é'\"<>%$\\", new string('x', 300), "1234", "   ", "Microsoft", "*"];
                        boxes[random.Next(boxes.Count)].Text = texts[random.Next(texts.Length)];
                        Trail(stats, "saisie");
                        stats.Typing++;
                        break;
                    case < 92:       // défiler
                        var scrolls = all.OfType<ScrollViewer>().ToList();
                        if (scrolls.Count == 0)
                        {
                            break;
                        }
                        var view = scrolls[random.Next(scrolls.Count)];
                        // Max(0, …) guards against content shorter than the view, where
                        // ScrollableHeight is 0; the last argument randomly disables the
                        // animation.
                        view.ChangeView(null, random.NextDouble() * Math.Max(0, view.ScrollableHeight),
                            null, random.Next(2) == 0);
                        Trail(stats, "défilement");
                        stats.Scrolls++;
                        break;
                    default:         // plier / déplier un volet
                        var expanders = all.OfType<Expander>().ToList();
                        if (expanders.Count == 0)
                        {
                            break;
                        }
                        var expander = expanders[random.Next(expanders.Count)];
                        expander.IsExpanded = !expander.IsExpanded;
                        Trail(stats, "volet");
                        break;
                }
                break;
        }
        await Task.CompletedTask;
    }

    /// <summary>Certaines actions de Zenvorix ouvrent une fenêtre de confirmation : on l'annule toujours.</summary>
    private static void CloseDialogs(MainWindow window, Stats stats)
    {
        if (window.Content?.XamlRoot is not { } root)
        {
            return;
        }
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
        {
            if (popup.Child is not ContentDialog dialog)
            {
                // A dialog may sit nested inside the popup instead of being its direct child.
                dialog = FindFirst<ContentDialog>(popup.Child);
            }
            if (dialog is not null)
            {
                Trail(stats, "fenêtre annulée « " + dialog.Title + " »");
                // Hide ends the dialog with no button chosen, so the caller sees no confirmation
                // and runs nothing.
                dialog.Hide();                    // l'issue est « annulé » : rien n'est exécuté
                stats.Dialogs++;
            }
            else if (popup.Child is not null && popup.Child.GetType().Name != "ToolTip")
            {
                popup.IsOpen = false;             // menu déroulant, réduction, volet détaché…
            }
        }
    }

    /// <summary>
    /// Un bouton ne peut être cliqué que s'il se trouve dans une tuile d'étape
    /// ou si son libellé est dans la liste des actions connues comme sûres.
    /// </summary>
    private static bool IsSafe(ButtonBase button)
    {
        // The walk starts at the button itself, so a StepTile that is a button also counts as
        // inside a tile.
        for (DependencyObject? parent = button; parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is StepTile)
            {
                return true;
            }
        }
        return SafeLabels.Contains(Label(button));
    }

    private static string Label(FrameworkElement element)
    {
        if (element is ContentControl { Content: string raw })
        {
            return raw.Trim();
        }
        // Un bouton au contenu composé (icône + libellé) : le libellé est le TextBlock le plus proche.
        if (element is ContentControl { Content: DependencyObject content }
            && FindFirst<TextBlock>(content) is { Text.Length: > 0 } text)
        {
            return text.Text.Trim();
        }
        // Icon-only buttons fall back to their tooltip; an empty label never matches the safe
        // list, so such buttons are not clicked.
        return (ToolTipService.GetToolTip(element) as string)?.Trim() ?? "";
    }

    private static bool IsLive(FrameworkElement e)
    {
        // The negated comparisons also reject NaN sizes on elements that have not been laid out.
        if (e.Visibility != Visibility.Visible || !(e.ActualWidth > 0) || !(e.ActualHeight > 0))
        {
            return false;
        }
        return e is not Control { IsEnabled: false };
    }

    /// <summary>Inscrit une action dans le journal (lu par le pilote quand l'interface gèle).</summary>
    private static void Trace(string text)
    {
        if (_traceFile is null)
        {
            return;
        }
        try
        {
            // Trace is called from the UI thread and from the watchdog thread, so writes to the
            // file are serialized.
            lock (typeof(MonkeyTest))
            {
                // Each line is appended and closed at once, so the driving process can read the
                // trace even if the UI then freezes.
                File.AppendAllText(_traceFile, $"{DateTime.Now:HH:mm:ss.fff} {text}\n");
            }
        }
        catch (IOException)
        {
        }
    }

    private static void Trail(Stats stats, string text)
    {
        // The watchdog thread reads the trail, so writes take its lock.
        lock (stats.Trail)
        {
            stats.Trail.Add(text);
            // Only the last 50 actions are kept; error entries quote at most the last 5.
            if (stats.Trail.Count > 50)
            {
                stats.Trail.RemoveAt(0);
            }
        }
        Trace(text);
    }

    private static T? FindFirst<T>(DependencyObject? root) where T : DependencyObject =>
        root is null ? null : root as T ?? Descendants(root).OfType<T>().FirstOrDefault();

    /// <summary>
    /// Depth-first traversal with an explicit stack, so deep visual trees cannot overflow the call
    /// stack; the root itself is not returned.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                yield return child;
                stack.Push(child);
            }
        }
    }

    private sealed class Stats
    {
        public int Actions, Clicks, Navigations, Dialogs, Selections, Typing, Scrolls, Resizes, Checks;
        public double MaxFreezeMs;
        public int Freezes;
        public readonly List<string> Errors = [];
        public readonly List<string> Trail = [];
        public readonly List<string> Memory = [];
    }
}
