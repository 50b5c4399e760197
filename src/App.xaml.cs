using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Text;
using Zenvorix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Zenvorix;

/// <summary>
/// Zenvorix — centre de contrôle Windows pour Cyrilio Game Boost.
/// </summary>
public partial class App : Application
{
    public static MainWindow? MainWindow { get; internal set; }

    public App()
    {
        InitializeComponent();
        // Une exception d'interface ou une tâche en arrière-plan qui échoue ne doit
        // jamais fermer l'application : on la journalise, l'appelant garde la main.
        UnhandledException += (_, e) =>
        {
            // Setting Handled keeps the application running after any UI exception.
            AppLog.Error("Exception non gérée", e.Exception);
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Tâche en arrière-plan", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>
    /// Vérifie que la couche de traduction fonctionne sur du vrai XAML : charge chaque
    /// page, laisse le temps au rendu, puis rejoue la traduction. Tout ce qui reste en
    /// français est une chaîne sans traduction (ou une page qui ne se construit pas).
    /// </summary>
    private async Task RunI18nSelfTestAsync(string outputFile)
    {
        StringBuilder report = new();
        report.AppendLine($"Langue : {Loc.Language}");
        try
        {
            Frame frame = new();
            Window window = new() { Content = frame };
            Windows.Foundation.Size size = new(1280, 860);

            foreach ((string tag, Type pageType) in MainWindow.Pages)
            {
                // The page tag goes in as the navigation parameter. A page that throws while it is
                // being built is reported and skipped, so one broken page does not hide the
                // results for the others.
                try { frame.Navigate(pageType, tag); }
                catch (Exception ex)
                {
                    report.AppendLine($"== {tag} : chargement impossible ({ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message})");
                    continue;
                }
                // Two measure/arrange passes with a pause let deferred and virtualized content get
                // built, so the translator sees the text the page actually shows and not an empty
                // template.
                for (int pass = 0; pass < 2; pass++)
                {
                    frame.Measure(size);
                    frame.Arrange(new Windows.Foundation.Rect(0, 0, size.Width, size.Height));
                    frame.UpdateLayout();
                    await Task.Delay(1500);
                }
                UiTranslator.TranslateNow(frame);
                frame.UpdateLayout();
                (int shown, List<string> untranslated) = UiTranslator.TranslateNow(frame);
                report.AppendLine($"== {tag} : {shown} textes affichés, {untranslated.Count} restés en français");
                foreach (string text in untranslated)
                {
                    // Each untranslated text is kept on a single report line, so a string with
                    // line breaks cannot split into several entries.
                    report.AppendLine("   " + text.ReplaceLineEndings("\\n"));
                }
            }
            window.Close();
        }
        catch (Exception ex) { report.AppendLine($"ERREUR : {ex}"); }

        // The report is always written, even after an exception, so every run produces a file.
        File.WriteAllText(outputFile, report.ToString(), Encoding.UTF8);
        // Exit comes only after the file is written, so the report is complete when the process
        // ends.
        Exit();
    }

    /// <summary>
    /// Vérifie la vraie fenêtre : on l'ouvre hors de l'écran, on la laisse se charger,
    /// puis on parcourt deux fois chaque page en comptant les textes traduits, ceux
    /// restés en français et les erreurs apparues en chemin.
    /// </summary>
    private async Task RunWindowSelfTestAsync(string outputFile)
    {
        StringBuilder report = new();
        report.AppendLine($"Langue : {Loc.Language}");
        List<string> errors = [];
        // This handler is added next to the one in the constructor, which marks exceptions
        // handled. Errors get counted here and the run keeps going.
        UnhandledException += (_, e) => errors.Add(e.Exception.GetType().Name + " : " + e.Message.ReplaceLineEndings(" "));
        try
        {
            await Task.Run(CyrilioAccount.LoadAsync);
            MainWindow = new();
            // The window is placed far off-screen, so it loads and renders for real without
            // showing up on the desktop.
            MainWindow.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
            MainWindow.Activate();
            // The counts printed below cover everything that happened during this wait, not just
            // the first page.
            await Task.Delay(3000);
            report.AppendLine($"Ouverture : {UiTranslator.Changes} textes traduits, {errors.Count} erreur(s)");
            report.AppendLine($"Compte : {(CyrilioAccount.IsSignedIn ? "connecté" : "pas connecté (facultatif)")}");

            // Images de la fenêtre et de l'écran de connexion, pour qu'on puisse les regarder.
            string? shot = Environment.GetEnvironmentVariable("ZENVORIX_TEST_SHOT");
            if (!string.IsNullOrEmpty(shot) && MainWindow.Content is { } root)
            {
                await SavePictureAsync(root, shot);
                MainWindow.ShowSignIn();
                await Task.Delay(800);
                // If the path has no ".png", Replace changes nothing, and the sign-in picture
                // overwrites the first one.
                await SavePictureAsync(root, shot.Replace(".png", "-connexion.png"));
                MainWindow.HideSignIn();
            }

            // A copy is taken before looping. The list appears twice, so each page is visited once
            // cold and once again after it has already been loaded.
            List<string> tags = MainWindow.Pages.Keys.ToList();
            foreach (string tag in tags.Concat(tags))
            {
                // Both counters are read before navigating, so each report line shows only what
                // this page added. For example, 40 before and 52 after gives 12 translated.
                int changesBefore = UiTranslator.Changes;
                int errorsBefore = errors.Count;
                MainWindow.NavigateTo(tag, null);
                await Task.Delay(2000);

                (int shown, List<string> untranslated) = MainWindow.Content is { } content
                    ? UiTranslator.TranslateNow(content)
                    : (0, new List<string>());
                report.AppendLine($"== {tag} : {shown} textes, {UiTranslator.Changes - changesBefore} traduits, {untranslated.Count} restés en français, {errors.Count - errorsBefore} erreur(s)");
                // Only the errors added since this page started are listed under it.
                foreach (string error in errors.Skip(errorsBefore))
                {
                    report.AppendLine("   ERREUR " + error);
                }
            }

            report.AppendLine($"Redemandés en boucle (bridés) : {UiTranslator.Throttled.Count}");
            foreach (string text in UiTranslator.Throttled)
            {
                report.AppendLine("   " + text);
            }
        }
        catch (Exception ex) { report.AppendLine($"ERREUR : {ex}"); }

        // The window is closed before the file is written and before Exit, including after an
        // exception. It stays null if the failure happened before it was created.
        MainWindow?.CloseForTest();
        File.WriteAllText(outputFile, report.ToString(), Encoding.UTF8);
        Exit();
    }

    /// <summary>
    /// Joue exactement le parcours du démarrage — mise à jour avant la connexion — et,
    /// quand une mise à jour existe, la fait vraiment : téléchargement, puis installeur
    /// silencieux, puis relance par celui-ci. C'est le seul moyen de voir la fenêtre
    /// d'installation sans attendre qu'une nouvelle version arrive.
    /// </summary>
    private async Task RunStartupUpdateSelfTestAsync()
    {
        MainWindow = new();
        MainWindow.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
        MainWindow.Activate();

        // L'image de l'écran de mise à jour, pendant le téléchargement.
        string? shot = Environment.GetEnvironmentVariable("ZENVORIX_TEST_SHOT");
        if (!string.IsNullOrEmpty(shot) && MainWindow.Content is { } root)
        {
            // The screen is shown at 45 % with a fixed version number, so the picture can be taken
            // without a real download.
            MainWindow.ShowUpdateScreen(Loc.F($"Mise à jour vers la version {"0.4.1"}…"), 0.45);
            await Task.Delay(3000);
            // A capture failure is written to a separate file and does not stop the update run.
            try { await SavePictureAsync(root, shot); }
            catch (Exception ex) { File.WriteAllText(shot + ".erreur.txt", ex.ToString()); }
        }

        // When an update is found, this method does not exit. The installer is expected to close
        // and relaunch the application.
        if (!await MainWindow.UpdateAtStartupAsync())
        {
            // Aucune mise à jour : mode installé, on ouvre l'application normalement.
            string? noInstallReport = Environment.GetEnvironmentVariable("ZENVORIX_TEST_NO_INSTALL");
            if (!string.IsNullOrEmpty(noInstallReport))
            {
                File.WriteAllText(noInstallReport, $"pas de mise à jour : Zenvorix s'ouvre normalement (écran de mise à jour caché : {MainWindow.UpdateScreenHidden})");
            }
            MainWindow.CloseForTest();
            Exit();
        }
    }

    /// <summary>
    /// Enregistre une image de l'élément, pour qu'on puisse la regarder.
    /// </summary>
    private static async Task SavePictureAsync(UIElement element, string path)
    {
        RenderTargetBitmap bitmap = new();
        // Rendering happens at the element's current size, so the window has to have loaded first.
        await bitmap.RenderAsync(element);
        IBuffer pixels = await bitmap.GetPixelsAsync();
        using InMemoryRandomAccessStream stream = new();
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
        // The stream is rewound after encoding so the reader starts at the beginning of the PNG.
        stream.Seek(0);
        byte[] bytes = new byte[stream.Size];
        using (DataReader reader = new(stream))
        {
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
        }
        await File.WriteAllBytesAsync(path, bytes);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Diagnostic et tests ponctuels avant le démarrage normal.
        string[] cli = Environment.GetCommandLineArgs();

        // Diagnostic : quels processus retiennent un dossier d'installation. Sert à
        // vérifier, machine par machine, ce que le redémarrage de l'explorateur libère.
        int who = Array.IndexOf(cli, "--who-locks");
        // Both the folder argument and the output path must follow the flag. Otherwise this mode
        // is skipped and startup continues.
        if (who >= 0 && who + 2 < cli.Length)
        {
            string? install = Zenvorix.Services.Updates.LockingProcessFinder.FindInstallDir(cli[who + 1]);
            // If no install folder is found, the report lists no blocking processes instead of
            // failing.
            IReadOnlyList<string> locking = install is null
                ? []
                : Zenvorix.Services.Updates.LockingProcessFinder.Find(install);
            File.WriteAllText(cli[who + 2],
                "dossier=" + install + "\nbloqueurs=" + string.Join(", ", locking));
            Exit();
            return;
        }

        // Test de la vraie fenêtre : traduction et erreurs, page par page.
        int win = Array.IndexOf(cli, "--selftest-window");
        if (win >= 0 && win + 1 < cli.Length)
        {
            // These modes start without awaiting and return at once. Each one calls Exit itself
            // when it finishes.
            _ = RunWindowSelfTestAsync(cli[win + 1]);
            return;
        }

        // Test au hasard : clics aléatoires dans l'interface.
        int monkey = Array.IndexOf(cli, "--selftest-monkey");
        if (monkey >= 0 && monkey + 1 < cli.Length)
        {
            // A missing or non-numeric argument falls back to 300 seconds and a time-based seed.
            // Passing a seed makes a run repeatable.
            int seconds = monkey + 2 < cli.Length && int.TryParse(cli[monkey + 2], out int n) ? n : 300;
            int seed = monkey + 3 < cli.Length && int.TryParse(cli[monkey + 3], out int s) ? s : Environment.TickCount;
            _ = MonkeyTest.RunAsync(this, cli[monkey + 1], seconds, seed);
            return;
        }

        // Fuites mémoire : boucle longue sur le même parcours, on regarde la trajectoire.
        int leaks = Array.IndexOf(cli, "--selftest-leaks");
        if (leaks >= 0 && leaks + 1 < cli.Length)
        {
            _ = MonkeyTest.RunLeaksAsync(this, cli[leaks + 1]);
            return;
        }

        // Test de la vérification au démarrage ; sert aussi aux captures de documentation.
        if (cli.Contains("--selftest-startup-update"))
        {
            _ = RunStartupUpdateSelfTestAsync();
            return;
        }

        // Couche de traduction, sans interface : vérifie sur du vrai XAML que tous les
        // textes sont bien traduits. (Fenêtre invisible.)
        int i18n = Array.IndexOf(cli, "--selftest-i18n");
        if (i18n >= 0 && i18n + 1 < cli.Length)
        {
            _ = RunI18nSelfTestAsync(cli[i18n + 1]);
            return;
        }

        // Carte graphique, sans interface : cinq mesures réelles dans un fichier.
        int gpu = Array.IndexOf(cli, "--audit-gpu");
        if (gpu >= 0 && gpu + 1 < cli.Length)
        {
            List<string> lines = [];
            for (int i = 0; i < 5; i++)
            {
                // Samples are taken a second apart, so five of them span about five seconds. This
                // blocks the UI thread, which is acceptable because no window is ever opened.
                System.Threading.Thread.Sleep(1000);
                lines.Add(GpuMonitor.Shared.Sample()?.ToString() ?? "aucune mesure");
            }
            File.WriteAllLines(cli[gpu + 1], lines);
            Exit();
            return;
        }

        // Audit de sécurité, sans interface. Résultat dans un fichier.
        int sec = Array.IndexOf(cli, "--audit-security");
        if (sec >= 0 && sec + 1 < cli.Length)
        {
            Zenvorix.Services.Security.SecurityAudit.Run(cli[sec + 1]);
            Exit();
            return;
        }

        // Test bout en bout : lit, bascule, vérifie, rétablit, revérifie.
        int startupTest = Array.IndexOf(cli, "--selftest-startup");
        // This needs the task path to test and the output file. With an unknown task path, only
        // the list of entries is written.
        if (startupTest >= 0 && startupTest + 2 < cli.Length)
        {
            IReadOnlyList<StartupEntry> entries = StartupService.GetEntries();
            StartupEntry? entry = entries.FirstOrDefault(e => e.TaskPath == cli[startupTest + 1]);
            System.Text.StringBuilder report = new();
            report.AppendLine($"Entrées : {entries.Count} (tâches : {entries.Count(e => e.TaskPath is not null)}, Store : {entries.Count(e => e.StoreTaskKey is not null)})");
            foreach (StartupEntry e in entries.Where(e => e.TaskPath is not null || e.StoreTaskKey is not null))
            {
                report.AppendLine($"  {e.Name} | {e.Location} | {(e.IsEnabled ? "activé" : "désactivé")} | {e.Publisher}");
            }
            if (entry is not null)
            {
                bool was = entry.IsEnabled;
                // The state is toggled, read back from a fresh listing, then restored and read
                // back again. The last field shows whether the original state came back.
                StartupChangeResult toggleResult = StartupService.SetEnabled(entry, !was);
                bool mid = StartupService.GetEntries().First(e => e.TaskPath == entry.TaskPath).IsEnabled;
                StartupChangeResult restoreResult = StartupService.SetEnabled(entry, was);
                bool end = StartupService.GetEntries().First(e => e.TaskPath == entry.TaskPath).IsEnabled;
                report.AppendLine($"Aller-retour sur {entry.TaskPath} : départ={was} → {toggleResult}/{mid} → {restoreResult}/{end} (retour à l'état d'origine : {end == was})");
            }
            File.WriteAllText(cli[startupTest + 2], report.ToString());
            Exit();
            return;
        }

        // Démarrage avec Windows, sans interface : état, aller-retour, état d'origine.
        int autoStart = Array.IndexOf(cli, "--selftest-autostart");
        if (autoStart >= 0 && autoStart + 1 < cli.Length)
        {
            bool was = AutoStart.IsEnabled;
            string? enableError = AutoStart.SetEnabled(true);
            bool on = AutoStart.IsEnabled;
            string? disableError = AutoStart.SetEnabled(false);
            bool off = AutoStart.IsEnabled;
            // The state is only restored when it was on, because the round trip always ends in the
            // off state.
            if (was) AutoStart.SetEnabled(true); // on remet l'état d'origine
            File.WriteAllText(cli[autoStart + 1],
                $"départ={was} · activer={enableError ?? "ok"}/{on} · désactiver={disableError ?? "ok"}/{off} · fin={AutoStart.IsEnabled}");
            Exit();
            return;
        }

        // Désinstallation par l'installeur : un audit qui ne touche à rien, et un
        // aller-retour réel.
        int msiAudit = Array.IndexOf(cli, "--audit-msi");
        if (msiAudit >= 0 && msiAudit + 1 < cli.Length)
        {
            Zenvorix.Services.Uninstall.MsiSelfTest.Audit(cli[msiAudit + 1]);
            Exit();
            return;
        }
        int msiRun = Array.IndexOf(cli, "--selftest-msi");
        if (msiRun >= 0 && msiRun + 1 < cli.Length)
        {
            Zenvorix.Services.Uninstall.MsiSelfTest.RoundTrip(cli[msiRun + 1]);
            Exit();
            return;
        }

        // Désinstallation réelle : installeur silencieux, attente, résultat.
        int uninstallTest = Array.IndexOf(cli, "--selftest-uninstall");
        if (uninstallTest >= 0 && uninstallTest + 1 < cli.Length)
        {
            Zenvorix.Services.Uninstall.UninstallSelfTest.Run(cli[uninstallTest + 1]);
            Exit();
            return;
        }

        // Nettoyage du registre : consigne, sauvegarde, annulation, restauration.
        int regTest = Array.IndexOf(cli, "--selftest-registry");
        if (regTest >= 0 && regTest + 1 < cli.Length)
        {
            Zenvorix.Services.Security.SecurityAudit.SelfTestRegistry(cli[regTest + 1]);
            Exit();
            return;
        }

        // Entrées orphelines : test de la sécurité, résultat dans un fichier.
        int orphansTest = Array.IndexOf(cli, "--selftest-orphans");
        if (orphansTest >= 0 && orphansTest + 1 < cli.Length)
        {
            Zenvorix.Services.Security.SecurityAudit.SelfTestOrphans(cli[orphansTest + 1]);
            Exit();
            return;
        }

        // Liste des entrées de registre supposées laissées, avec motif et confiance.
        int regAudit = Array.IndexOf(cli, "--audit-registry");
        if (regAudit >= 0 && regAudit + 1 < cli.Length)
        {
            IReadOnlyList<Zenvorix.Services.Uninstall.Leftover> found =
                Zenvorix.Services.Uninstall.RegistryLeftoverScanner.Scan(System.Threading.CancellationToken.None);
            File.WriteAllLines(cli[regAudit + 1],
                found.Select(l => $"{l.Confidence,-8} {l.Kind,-20} {l.DisplayPath}   ({l.Reason})")
                     .Prepend($"# {found.Count} restes proposés"),
                System.Text.Encoding.UTF8);
            Exit();
            return;
        }

        // Audit : restes de désinstallation. Aucune écriture, juste un rapport.
        int leftoversAudit = Array.IndexOf(cli, "--audit-leftovers");
        if (leftoversAudit >= 0 && leftoversAudit + 1 < cli.Length)
        {
            Zenvorix.Services.Uninstall.LeftoverAudit.Run(cli[leftoversAudit + 1]);
            Exit();
            return;
        }

        // Charge le compte hors du fil de l'interface, avant d'ouvrir la fenêtre.
        Task.Run(CyrilioAccount.LoadAsync).GetAwaiter().GetResult();
        CyrilioAccount.StartChecks();

        MainWindow = new();

        // Lancé depuis la case à cocher du démarrage : la fenêtre reste cachée, seule
        // l'icône discrète paraît dans la barre du système. Hors ce cas — et s'il n'y a
        // pas d'icône — la fenêtre s'ouvre normalement.
        bool startHidden = cli.Contains("--tray") && MainWindow.HasTrayIcon;
        if (!startHidden) MainWindow.Activate();

        // Vérification de mise à jour, sans l'attendre.
        MainWindow.UpdateAtStartupAsync();

        // Met à jour le chemin du démarrage avec Windows, en arrière-plan.
        Task.Run(AutoStart.RefreshPath);
    }
}
